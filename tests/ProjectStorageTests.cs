/*
 * Opens a file that is no archive through a minimal AbsProjectManager subclass and expects a null
 * result and an error line in the log.
 */
using System.IO;
using MovieMaker.Common.Factory;
using MovieMaker.Common.Model;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.TemplateModule.Storage;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// The storage steps that AbsProjectManager wraps report failure instead of throwing.
    /// </summary>
    public class ProjectStorageTests
    {
        [Fact]
        public void OpenProject_GivesNull_WhenTheArchiveCannotBeExtracted()
        {
            using (var files = new TestFiles())
            {
                var log = new ListLog();
                var manager = new StoredProject { Loger = log };

                // A text file under a .tpl name cannot be extracted; the failure must come back as
                // null with a log line starting "Error".
                Assert.Null(manager.OpenProject(files.Write("broken.tpl", "no archive")));
                Assert.Contains(log.Lines, l => l.StartsWith("Error"));
            }
        }
    }

    /// <summary>
    /// Storage that writes the project with the serializer alone; it finds no project inside a file.
    /// </summary>
    internal sealed class StoredProject : AbsProjectManager
    {
        /// <summary>
        /// Any attempt to read the engine project fails, with the file path as the message.
        /// </summary>
        protected override string GetCsharpProject(string projectFile)
        {
            throw new InvalidDataException(projectFile);
        }

        protected override void CreateProjectCore(ProjectManagementModel newProject)
        {
            // Only sets the current project; nothing is written.
            CurrentProject = newProject;
        }

        protected override ProjectManagementModel OpenProjectCore(string openProjectPath, string projectPath)
        {
            return null;
        }

        protected override void SaveProjectCore(string savePath, ProjectManagementModel project, EPort in_ePort, bool isAutoSave)
        {
            // Writes with the DataContract serializer straight to savePath; the port and the
            // autosave flag are not used.
            SerializerFactory.GetSerializer(SerializerProviderType.DataContract, Loger).Serialize(project, savePath);
        }

        protected override void DeleteProjectFile(ProjectManagementModel project)
        {
        }
    }
}
