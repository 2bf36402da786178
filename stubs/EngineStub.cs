// Stand-in for the engine, the separate program that decodes, previews and renders video.
// It runs in-process, renders and plays nothing, and sends nothing anywhere. Like the engine it
// holds one project, which every port sees, except Material, the trim and caption window's own
// preview. Each command gets a success reply, and a stopped port answers again. It keeps the clips
// it is sent (ID and last frame), writes them as the engine project for SAVE_PROJECT and reads
// them back for OpenProject, answers GetLength from them, writes a blank PNG for SNAPPIC and an
// empty placeholder file for Export.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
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

        // Clip ID to its last frame; the project, and the Material port's own timeline.
        private readonly Dictionary<string, int> m_project = new Dictionary<string, int>();
        private readonly Dictionary<string, int> m_material = new Dictionary<string, int>();
        private readonly HashSet<EPort> m_exported = new HashSet<EPort>();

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
            return true;
        }

        // The engine keeps its project when a port is stopped.
        public void Stop(EPort port)
        {
        }

        public string Send(EPort port, CommandModel command, int timeout = 0)
        {
            lock (m_lock)
            {
                var timeline = port == EPort.Material ? m_material : m_project;
                switch (command.Command)
                {
                    case MovieCommand.SAVE_PROJECT:
                        string project = ((ProjectContent)command.Content).FileName;
                        Directory.CreateDirectory(Path.GetDirectoryName(project));
                        new XElement("MovieMaker", timeline.Select(c => new XElement("Clip", new XAttribute("ID", c.Key), new XAttribute("EndTime", c.Value)))).Save(project);
                        return Success;
                    case MovieCommand.OpenProject:
                        string file = ((ProjectContent)command.Content).FileName;
                        if (!File.Exists(file))
                        {
                            return Failure;
                        }
                        timeline.Clear();
                        foreach (var clip in XDocument.Load(file).Root.Elements("Clip"))
                        {
                            timeline[(string)clip.Attribute("ID")] = (int)clip.Attribute("EndTime");
                        }
                        return Success;
                    case MovieCommand.SNAPPIC:
                        WriteBlankPng(((SnapPicContent)command.Content).OutFile);
                        return Success;
                    case MovieCommand.GetLength:
                        return "{\"result\":true,\"value\":" + (timeline.Count > 0 ? timeline.Values.Max() + 1 : 0) + "}";
                    case MovieCommand.Export:
                        string target = (string)JObject.FromObject(command.Content)["FileName"];
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.WriteAllBytes(target, new byte[0]);
                        m_exported.Add(port);
                        return Success;
                    case MovieCommand.GetExportProgress:
                        return m_exported.Contains(port) ? "{\"result\":true,\"value\":100}" : Failure;
                    default:
                        Apply(JToken.Parse(command.ToString()), timeline);
                        return Success;
                }
            }
        }

        public void SendAsync(EPort port, CommandModel command, Action<string> callback)
        {
            Task.Run(() => callback?.Invoke(Send(port, command)));
        }

        /// <summary>
        /// Clears the timeline for the commands that reset it and keeps every clip that is added
        /// or altered, in the order they are sent.
        /// </summary>
        private static void Apply(JToken token, Dictionary<string, int> timeline)
        {
            if (token is JArray array)
            {
                foreach (var item in array)
                {
                    Apply(item, timeline);
                }
                return;
            }
            if (!(token is JObject obj))
            {
                return;
            }
            string command = (string)obj["Command"];
            if (command == "ClearTimeLine" || command == "ClearMultTimeLine" || command == "ResetBase")
            {
                timeline.Clear();
            }
            string id = (string)obj["ID"];
            if (!string.IsNullOrEmpty(id) && obj.Property("TrackID") != null && obj.Property("Resource") != null)
            {
                // A clip ends at its EndTime, or Out - In frames after its BeginTime.
                int begin = (int?)obj["BeginTime"] ?? 0;
                int end = Math.Max((int?)obj["EndTime"] ?? 0, begin + ToInt(obj["Out"]) - ToInt(obj["In"]));
                timeline[id] = end;
                return;
            }
            foreach (var property in obj.Properties())
            {
                Apply(property.Value, timeline);
            }
        }

        private static int ToInt(JToken token)
        {
            return int.TryParse((string)token, out int value) ? value : 0;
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
