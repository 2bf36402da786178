/*
 * Keeps the playback controls of an editor view in step with an IPlay player. The constructor
 * subscribes to the player's progress and status events. Each progress event sets the total and
 * current frame and the time strings, and each status event swaps the play and pause button
 * visibility. The Can flags that gate the Back, Next and Play commands are recomputed from these
 * values, and each command calls the player only while its flag is set. UnHookPlayProgressChanged
 * detaches the handlers the constructor attached.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MovieMaker.Bll.Interfaces;
using MovieMaker.Models.Base;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.MVVM;

namespace MovieMaker.TemplateModule.ViewModels
{
    public class PlayInfoViewModel : ViewModelBase, IPlayInfo
    {
        /// <summary>
        /// Player passed to the constructor; the commands and both event handlers act on it.
        /// </summary>
        private IPlay m_playMgr;

        private bool _canBack;

        private bool _canNext;

        private bool _canPlay;

        private bool _canStop;

        private int _playProgress;

        private PlayStatus _playStatus;

        private double _soundVolume;

        /// <summary>
        /// Starts at 1 without going through the setter, so CanPlay and CanStop stay false until
        /// the first progress event assigns TotalProgress.
        /// </summary>
        private int _totalProgress = 1;

        private string _totalTimeStr;

        private string _currentTimeStr;

        public bool CanBack
        {
            get => _canBack;
            set
            {
                if (value == _canBack)
                {
                    return;
                }

                _canBack = value;
                OnPropertyChanged(() => CanBack);
            }
        }

        public bool CanNext
        {
            get => _canNext;
            set
            {
                if (value == _canNext)
                {
                    return;
                }

                _canNext = value;
                OnPropertyChanged(() => CanNext);
            }
        }

        public bool CanPlay
        {
            get => _canPlay;
            set
            {
                if (value == _canPlay)
                {
                    return;
                }

                _canPlay = value;
                OnPropertyChanged(() => CanPlay);
            }
        }

        public bool CanStop
        {
            get => _canStop;
            set
            {
                if (value == _canStop)
                {
                    return;
                }

                _canStop = value;
                OnPropertyChanged(() => CanStop);
            }
        }

        public int PlayProgress
        {
            get =>  _playProgress;
            set
            {
                // Runs before the equality check, so CanBack follows every assignment even when
                // the frame is unchanged: frame 0 disables Back, any other frame enables it.
                CanBack = value != 0;
                if (value == _playProgress)
                {
                    return;
                }

                _playProgress = value;
                OnPropertyChanged(() => PlayProgress);
                // Raised only for a new frame number, after the bound property has been notified.
                ProgressChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// A plain delegate field rather than an event, so assigning it with = replaces any earlier
        /// subscriber.
        /// </summary>
        public Action<int> ProgressChanged;

        public PlayStatus PlayStatus
        {
            get => _playStatus;
            set
            {
                // Repeating the current status returns here, so visibility and the Back/Next flags
                // are reapplied only on a real change.
                if (value == _playStatus)
                {
                    return;
                }

                // Both flags are enabled for every status; only Stop turns Back off again below.
                this.CanBack = true;
                this.CanNext = true;
                switch (value)
                {
                    case PlayStatus.Play:
                        this.PlayButtonVisibility = Visibility.Collapsed;
                        this.PauseButtonVisibility = Visibility.Visible;
                        break;
                    case PlayStatus.Pause:
                        this.PlayButtonVisibility = Visibility.Visible;
                        this.PauseButtonVisibility = Visibility.Collapsed;
                        break;
                    case PlayStatus.Stop:
                        this.PlayButtonVisibility = Visibility.Visible;
                        this.PauseButtonVisibility = Visibility.Collapsed;
                        this.CanBack = false;
                        this.CanNext = true;
                        break;
                }

                // Stored after the switch, so change handlers for the visibility and Can flags run
                // while PlayStatus still returns the old value.
                _playStatus = value;
                OnPropertyChanged(() => PlayStatus);
            }
        }

        public double SoundVolume
        {
            get =>  _soundVolume;
            set
            {
                if (value == _soundVolume)
                {
                    return;
                }

                _soundVolume = value;
                OnPropertyChanged(() => SoundVolume);
            }
        }

        public  int TotalProgress
        {
            get => _totalProgress;
            set
            {
                // A total of zero disables all four commands, and any other total enables them.
                // Like PlayProgress, this runs before the equality check on every assignment.
                var isUseful = value != 0;
                this.CanPlay = isUseful;
                this.CanStop = isUseful;
                this.CanNext = isUseful;
                this.CanBack = isUseful;
                if (value == _totalProgress)
                {
                    return;
                }
                _totalProgress = value;
                OnPropertyChanged(() => TotalProgress);
            }
        }

        public string TotalTimeStr
        {
            get => _totalTimeStr;
            set
            {
                if (value == _totalTimeStr)
                {
                    return;
                }
                _totalTimeStr = value;
                OnPropertyChanged(() => TotalTimeStr);
            }
        }

        public string CurrentTimeStr
        {
            get => _currentTimeStr;
            set
            {
                if (value == _currentTimeStr)
                {
                    return;
                }
                _currentTimeStr = value;
                OnPropertyChanged(() => CurrentTimeStr);
            }
        }

        public ICommand CmdBack { get; set; }

        public ICommand CmdNext { get; set; }

        public ICommand CmdPlay { get; set; }

        public ICommand CmdPause { get; set; }

        public ICommand CmdStop { get; set; }
    
        private Visibility _playButtonVisibility;

        public Visibility PlayButtonVisibility
        {
            get => _playButtonVisibility;
            set
            {
                if (value == _playButtonVisibility)
                { return; }

                _playButtonVisibility = value;
                OnPropertyChanged(() => PlayButtonVisibility);
            }
        }

        private Visibility _pauseButtonVisibility;

        public Visibility PauseButtonVisibility
        {
            get => _pauseButtonVisibility;
            set
            {
                if (value == _pauseButtonVisibility)
                { return; }

                _pauseButtonVisibility = value;
                OnPropertyChanged(() => PauseButtonVisibility);
            }
        }

        /// <summary>
        /// Neither this flag nor IsPauseEnable checks for equality, so every assignment raises a
        /// change notification.
        /// </summary>
        private bool isPlayEnable = true;

        public bool IsPlayEnable
        {
            get => isPlayEnable;
            set
            {
                isPlayEnable = value;
                OnPropertyChanged(() => IsPlayEnable);
            }
        }

        private bool isPauseEnable = false;

        public bool IsPauseEnable
        {
            get => isPauseEnable;
            set
            {
                isPauseEnable = value;
                OnPropertyChanged(() => IsPauseEnable);
            }
        }
    
        public PlayInfoViewModel(IPlay playMgr)
        {
            // Time strings shown before any progress event arrives.
            this.CurrentTimeStr = "00:00:00.00";
            this.TotalTimeStr = "00:00:00.00";
            m_playMgr = playMgr;
            // Uses m_playMgr, so it has to come after the assignment above.
            HookPlayProgressChanged();
            this.PauseButtonVisibility = Visibility.Collapsed;
            this.PlayButtonVisibility = Visibility.Visible;
            this.CanNext = true;
            this.CanBack = false;

            // Each command wraps the matching Do method, which checks its Can flag again before
            // calling the player.
            this.CmdBack = new CommandBase(this.DoCmdBack);
            this.CmdNext = new CommandBase(this.DoCmdNext);
            this.CmdPlay = new CommandBase(this.DoCmdPlay);
        }

        /// <summary>
        /// Each call adds another subscription, so calling it twice without
        /// UnHookPlayProgressChanged makes each handler run twice per event. While subscribed, the
        /// player's events hold a reference to this view model.
        /// </summary>
        public void HookPlayProgressChanged()
        {
            m_playMgr.OnPlayProgressChanged += M_playMgr_OnPlayProgressChanged;
            m_playMgr.OnPlayStatusChanged += M_playMgr_OnPlayStatusChanged;
        }

        public void UnHookPlayProgressChanged()
        {
            m_playMgr.OnPlayProgressChanged -= M_playMgr_OnPlayProgressChanged;
            m_playMgr.OnPlayStatusChanged -= M_playMgr_OnPlayStatusChanged;
        }

        /// <summary>
        /// Switches play and pause based on the player's Status. Play pauses, Pause resumes from
        /// CurrentFrameNo, and Stop restarts from frame 0. Does nothing while CanPlay is false,
        /// which holds until a progress event reports a non-zero total.
        /// </summary>
        private void DoCmdPlay(object obj)
        {
            // Both flags stay false for the length of the call and are set back to true at the
            // end, whether or not the player was called.
            IsPlayEnable = false;
            IsPauseEnable = false;
            if (CanPlay && m_playMgr != null)
            {
                switch (m_playMgr.Status)
                {
                    case PlayStatus.Play:
                        // The buttons are swapped before the player call; a status event from the
                        // player then sets the same visibilities through PlayStatus.
                        PlayButtonVisibility = Visibility.Visible;
                        PauseButtonVisibility = Visibility.Collapsed;
                        m_playMgr.Pause();
                        break;
                    case PlayStatus.Pause:
                    {
                        this.PlayButtonVisibility = Visibility.Collapsed;
                        this.PauseButtonVisibility = Visibility.Visible;
                        var frame = m_playMgr.CurrentFrameNo;
                        m_playMgr.Play(frame);
                        break;
                    }
                    case PlayStatus.Stop:
                    {
                        this.PlayButtonVisibility = Visibility.Collapsed;
                        this.PauseButtonVisibility = Visibility.Visible;
                        m_playMgr.Play(0);
                        break;
                    }
                }
            }
            IsPlayEnable = true;
            IsPauseEnable = true;
        }

        private void DoCmdNext(object obj)
        {
            // Calls the player only while CanNext is set; DoCmdBack applies the same rule with
            // CanBack.
            if (CanNext && m_playMgr != null)
            {
                m_playMgr.Next();
            }
        }

        private void DoCmdBack(object obj)
        {
            if (CanBack && m_playMgr != null)
            {
                m_playMgr.Back();
            }
        }

        /// <summary>
        /// Routes the player's status through the PlayStatus setter, so button visibility and the
        /// Back/Next flags follow it.
        /// </summary>
        private void M_playMgr_OnPlayStatusChanged(object sender, PlayStatus e)
        {
            PlayStatus = e;
        }

        private void M_playMgr_OnPlayProgressChanged(object sender, MovieMaker.Models.Model.PlayProgressInfo e)
        {
            // TotalProgress is set before PlayProgress, so CanBack ends up following the current
            // frame. With total 100 and current 0, TotalProgress first sets CanBack true, then
            // PlayProgress sets it false.
            this.TotalProgress = e.TotalFrameNo;
            this.PlayProgress = e.CurrentFrameNo;
            CurrentTimeStr = e.CurrentTimeStr;
            string totalTimeStr = e.TotalTimeStr;
            // A total of exactly 00:00:00.01 is shown as 00:00:00.00; every other value passes
            // through unchanged.
            if (totalTimeStr == "00:00:00.01")
            {
                totalTimeStr = "00:00:00.00";
            }
            TotalTimeStr = totalTimeStr;
        }
    }
}
