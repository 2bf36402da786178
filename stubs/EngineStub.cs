// Stand-in for the engine, the separate program that decodes, previews and renders video.
// It runs in-process, renders and plays nothing, and sends nothing anywhere: each port answers
// every command with success until it is stopped (Start runs it again), leaves behind the files the module then looks for (the
// engine project for SAVE_PROJECT, a blank PNG for SNAPPIC), and answers the play manager and
// the export from what it was sent. What only a real engine knows of a media file it does not.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.JsonModels;
using Newtonsoft.Json.Linq;

namespace MovieMaker.Stubs
{
    public class EngineStub : IPCContainer
    {
        private const string Success = "{\"result\":true}";
        private const string Failure = "{\"result\":false}";

        private readonly object m_lock = new object();
        private readonly HashSet<EPort> m_stopped = new HashSet<EPort>();
        private readonly Dictionary<EPort, int> m_lengths = new Dictionary<EPort, int>();

        public CommandModel BuildCommand(MovieCommand command, object content = null, bool isSync = false)
        {
            return new CommandModel { Command = command, Content = content, IsSync = isSync };
        }

        public CommandModel BuildMultActionCommand(List<IAction> actions, bool isBatchUpdate = true)
        {
            return new CommandModel { Command = MovieCommand.MutilAction, Actions = actions, IsBatchUpdate = isBatchUpdate };
        }

        public bool Start(EPort port)
        {
            lock (m_lock)
            {
                m_stopped.Remove(port);
            }
            return true;
        }

        public void Stop(EPort port)
        {
            lock (m_lock)
            {
                m_stopped.Add(port);
                m_lengths.Remove(port);
            }
        }

        public string Send(EPort port, CommandModel command, int timeout = 0)
        {
            lock (m_lock)
            {
                if (m_stopped.Contains(port))
                {
                    return Failure;
                }
                var sent = JToken.Parse(command.ToString());
                var endTimes = sent.SelectTokens("$..EndTime").Select(t => (int)t).ToList();
                if (endTimes.Count > 0)
                {
                    m_lengths[port] = Math.Max(m_lengths.TryGetValue(port, out int length) ? length : 0, endTimes.Max() + 1);
                }
                switch (command.Command)
                {
                    case MovieCommand.SAVE_PROJECT:
                        string project = ((ProjectContent)command.Content).FileName;
                        Directory.CreateDirectory(Path.GetDirectoryName(project));
                        File.WriteAllText(project, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<MovieMaker />\n");
                        return Success;
                    case MovieCommand.OpenProject:
                        return File.Exists(((ProjectContent)command.Content).FileName) ? Success : Failure;
                    case MovieCommand.SNAPPIC:
                        WriteBlankPng(((SnapPicContent)command.Content).OutFile);
                        return Success;
                    case MovieCommand.GetLength:
                        return "{\"result\":true,\"value\":" + (m_lengths.TryGetValue(port, out int total) ? total : 0) + "}";
                    case MovieCommand.GetExportProgress:
                        return "{\"result\":true,\"value\":100}";
                    case MovieCommand.GetMediaInfo:
                        // Only a real engine can read a video's frames and size.
                        return Failure;
                    default:
                        return Success;
                }
            }
        }

        public void SendAsync(EPort port, CommandModel command, Action<string> callback)
        {
            Task.Run(() => callback?.Invoke(Send(port, command)));
        }

        private static void WriteBlankPng(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var image = new Bitmap(160, 90))
            {
                image.Save(file, ImageFormat.Png);
            }
        }
    }
}
