/*
 * Sends play, pause, seek, stop, volume and resize commands to one engine port, and keeps the
 * current frame itself rather than asking the engine. While playing, the frame is the start frame
 * plus elapsed wall time at 25 frames per second, capped at the last frame. A 40 ms timer reports
 * that frame and stops at the end. Until RePlay sets TotalFrameNo it is 0, so Clamp bounds frames
 * only from below and a started timer stops at its first tick. m_lock guards the clock fields, the
 * status and the timer.
 */
using System;
using System.Threading;
using MovieMaker.Bll.Interfaces;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using Newtonsoft.Json.Linq;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// Drives the engine's preview on one port. The engine plays in real time at 25 frames per
    /// second, so while playing the position is reckoned from the clock and reported every 40 ms.
    /// </summary>
    public class PlayManager : IPlay
    {
        public const int FramesPerSecond = 25;

        private readonly EPort m_port;
        private readonly IPCContainer m_ipc;
        private readonly ILog m_logger;
        private readonly int m_handle;
        private readonly string m_profile;
        private readonly object m_lock = new object();
        /// <summary>
        /// The timer exists only while playing. Its callbacks run on a thread-pool thread, so both
        /// events can be raised off the UI thread.
        /// </summary>
        private Timer m_timer;
        private DateTime m_playStart;
        private int m_playStartFrame;
        private int m_currentFrameNo;

        public PlayManager(EPort port, IPCContainer ipc, ILog logger, int handle, int width, int height, string profile)
        {
            m_port = port;
            m_ipc = ipc;
            m_logger = logger;
            m_handle = handle;
            m_profile = profile;
            Status = PlayStatus.Ready;
        }

        public PlayStatus Status { get; private set; }

        public int CurrentFrameNo
        {
            get
            {
                lock (m_lock)
                {
                    if (Status == PlayStatus.Play)
                    {
                        // Example: playback started at frame 100 2.5 s ago gives 100 + (int)62.5 =
                        // 162, capped at TotalFrameNo. The result is stored so that a later status
                        // change can freeze it.
                        int frame = m_playStartFrame + (int)((DateTime.Now - m_playStart).TotalSeconds * FramesPerSecond);
                        m_currentFrameNo = Math.Min(frame, TotalFrameNo);
                    }
                    return m_currentFrameNo;
                }
            }
        }

        public int TotalFrameNo { get; private set; }

        public event EventHandler<PlayProgressInfo> OnPlayProgressChanged;

        public event EventHandler<PlayStatus> OnPlayStatusChanged;

        /// <summary>
        /// Shows the project anew in a panel of the given size, from the frame, paused unless
        /// play is set.
        /// </summary>
        public void RePlay(int width, int height, int frame, bool play)
        {
            ResizeWin(width, height);
            string reply = Send(MovieCommand.GetLength, null);
            // The engine answers the length; TotalFrameNo is the last frame's number.
            TotalFrameNo = Math.Max(0, ReadValue(reply) - 1);
            if (play)
            {
                Play(frame);
                return;
            }
            Seek(frame);
            SetStatus(PlayStatus.Pause);
        }

        public void Play(int frame)
        {
            frame = Clamp(frame);
            // If the engine does not answer true, the state stays as it was and no timer starts.
            if (!Send(MovieCommand.Play, new { Frame = frame }).ToBoolean())
            {
                return;
            }
            lock (m_lock)
            {
                m_playStartFrame = frame;
                m_currentFrameNo = frame;
                m_playStart = DateTime.Now;
                m_timer?.Dispose();
                // 40 ms is one frame at 25 fps. Any earlier timer is disposed first, so only one
                // ever ticks.
                m_timer = new Timer(OnTick, null, 40, 40);
            }
            SetStatus(PlayStatus.Play);
        }

        public void Pause()
        {
            // The timer stops first so no tick reports after the pause. SetStatus then freezes the
            // clock-reckoned frame while Status is still Play, and that frozen frame is what the
            // engine is sent.
            StopTimer();
            SetStatus(PlayStatus.Pause);
            Send(MovieCommand.Pause, new { Frame = CurrentFrameNo });
            RaiseProgress();
        }

        public void Stop()
        {
            StopTimer();
            Send(MovieCommand.Stop, null);
            // Stopping puts the position back to frame 0.
            SetStatus(PlayStatus.Stop, 0);
            RaiseProgress();
        }

        /// <summary>
        /// One frame back.
        /// </summary>
        public void Back()
        {
            Seek(CurrentFrameNo - 1);
        }

        /// <summary>
        /// One frame on.
        /// </summary>
        public void Next()
        {
            Seek(CurrentFrameNo + 1);
        }

        public void Seek(int frame)
        {
            frame = Clamp(frame);
            Send(MovieCommand.Seek, new { Frame = frame });
            // Resetting the clock base lets playback, if it is running, go on reckoning from the
            // new frame.
            lock (m_lock)
            {
                m_currentFrameNo = frame;
                m_playStartFrame = frame;
                m_playStart = DateTime.Now;
            }
            RaiseProgress();
        }

        /// <summary>
        /// Volume from 0 to 1; false when the engine refused it.
        /// </summary>
        public bool SetVolume(double volume)
        {
            // Out-of-range values are clamped: 1.4 becomes 1 and -0.2 becomes 0.
            return Send(MovieCommand.SetVolume, new { Volume = Math.Max(0, Math.Min(1, volume)) }).ToBoolean();
        }

        public void ResizeWin(int width, int height)
        {
            Send(MovieCommand.ResizeWin, new { Handle = m_handle, Width = width, Height = height, Profile = m_profile });
        }

        /// <summary>
        /// "hh:mm:ss.ff", ff being the frame within its second.
        /// </summary>
        public static string ToTimeString(int frame)
        {
            // Integer division drops the partial second: frame 3787 is 151 s, giving
            // "00:02:31.12".
            var time = TimeSpan.FromSeconds(frame / FramesPerSecond);
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", (int)time.TotalHours, time.Minutes, time.Seconds, frame % FramesPerSecond);
        }

        private void OnTick(object state)
        {
            // Reaching the end stops the timer and pins the frame to TotalFrameNo, and the last
            // progress is still reported.
            if (CurrentFrameNo >= TotalFrameNo)
            {
                StopTimer();
                SetStatus(PlayStatus.Stop, TotalFrameNo);
            }
            RaiseProgress();
        }

        private void StopTimer()
        {
            lock (m_lock)
            {
                m_timer?.Dispose();
                m_timer = null;
            }
        }

        /// <summary>
        /// Leaving Play freezes the clock-reckoned frame, or puts it at the given frame.
        /// </summary>
        private void SetStatus(PlayStatus status, int? frame = null)
        {
            lock (m_lock)
            {
                if (status != PlayStatus.Play)
                {
                    // CurrentFrameNo is read before Status changes, so on leaving Play it still
                    // reckons from the clock. The lock is re-entrant, so the getter's nested lock
                    // does not block.
                    m_currentFrameNo = frame ?? CurrentFrameNo;
                }
                Status = status;
            }
            OnPlayStatusChanged?.Invoke(this, status);
        }

        private void RaiseProgress()
        {
            int current = CurrentFrameNo;
            OnPlayProgressChanged?.Invoke(this, new PlayProgressInfo
            {
                CurrentFrameNo = current,
                TotalFrameNo = TotalFrameNo,
                CurrentTimeStr = ToTimeString(current),
                TotalTimeStr = ToTimeString(TotalFrameNo)
            });
        }

        private int Clamp(int frame)
        {
            // Example with TotalFrameNo 249: 300 gives 249 and -3 gives 0. With TotalFrameNo 0,
            // only the lower bound applies.
            return Math.Max(0, TotalFrameNo > 0 ? Math.Min(frame, TotalFrameNo) : frame);
        }

        private string Send(MovieCommand command, object content)
        {
            var cmd = m_ipc.BuildCommand(command, content);
            // Every command from this class is marked as play control, and each reply is logged at
            // debug level.
            cmd.IsPlayControl = true;
            string reply = m_ipc.Send(m_port, cmd);
            m_logger?.Log(LogType.Debug, string.Format("play {0} on {1}: {2}", command, m_port, reply));
            return reply;
        }

        /// <summary>
        /// The "value" of a reply; 0 when it has none.
        /// </summary>
        private static int ReadValue(string reply)
        {
            try
            {
                // The reply is read as JSON. A missing "value" casts to null and becomes 0, and
                // unparsable text is caught and also gives 0.
                return (int?)JObject.Parse(reply)["value"] ?? 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
