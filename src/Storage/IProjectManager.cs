/*
 * Declares the contract for a video project's storage: it holds the current ProjectManagementModel
 * and tracks its saved and changed state. It creates, opens, saves, auto-saves, resets and deletes
 * projects, and exposes an operation log.
 */
using MovieMaker.Communication;
using MovieMaker.LogFactory;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.ProjectManagementModel;
using System.Windows;
using System.Windows.Forms;

namespace MovieMaker.TemplateModule.Storage
{
    public interface IProjectManager
    {
        ProjectManagementModel CurrentProject { get; set; }
        bool Saved { get; }
        /// <summary>
        /// Unlike Saved, which callers can only read, Changed can also be set by callers.
        /// </summary>
        bool Changed { set; get; }

        bool SaveProject(string savePath, EPort in_ePort);
        bool SaveProjectAs(string savePath, EPort in_ePort);
        bool CreateProject(ProjectManagementModel newProject);
        ProjectManagementModel OpenProject(string projectPath);
        void ResetProject(ProjectManagementModel pModel, bool isAutoSave);
        void DeleteProjectFiles(ProjectManagementModel project);
        /// <summary>
        /// Callers that omit the backup name get "Project".
        /// </summary>
        void DeleteAutoSaveProject(string backupProject = "Project");
        void AutoSaveProject(EPort in_ePort);
        OperationLog Logs { get; }
    }
}
