/*
 * Provides the shared base for project managers. The public create, open, save and save-as methods
 * wrap abstract hooks that subclasses supply, adding operation logging, timing and exception
 * capture. They also keep the Saved, Changed, AutoSaved and isSaving flags. Opening first asks
 * GetCsharpProject for a C# project path, passes both paths to OpenProjectCore, then removes any
 * separate extracted directory. Saving stamps a fresh Id, writes through SaveProjectCore with
 * isAutoSave false, then clears Changed and sets Saved. The auto-save members throw
 * NotSupportedException unless a subclass overrides them.
 */
using MovieMaker.Communication;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.Model.ProjectManagementModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MovieMaker.TemplateModule.Storage
{
    public abstract class AbsProjectManager : IProjectManager
    {
        #region IProjectManager Members

        /// <summary>
        /// Every use goes through the null-conditional operator, so leaving Loger null silences
        /// logging without failing.
        /// </summary>
        public ILog Loger { get; set; }

        /// <summary>
        /// LogBehavior calls this without a null check, so it must be set before CreateProject or
        /// OpenProject; otherwise those calls fail inside their try blocks and return false or
        /// null.
        /// </summary>
        public IUserOperateData UserOptLoger
        {
            get;
            set;
        }

        public ProjectManagementModel CurrentProject { get; set; }

        /// <summary>
        /// Only a successful SaveProject or SaveProjectAs sets this to true; a successful
        /// CreateProject sets it back to false.
        /// </summary>
        public bool Saved { get; protected set; }
        /// <summary>
        /// Set true for the whole of SaveProject and SaveProjectAs and reset in their finally
        /// blocks, so it clears on early returns and exceptions too; it is protected so subclasses
        /// can see a save in progress.
        /// </summary>
        protected bool isSaving = false;
        private bool changed = false;
        public bool Changed
        {
            get { return this.changed; }
            set
            {
                // Setting Changed to true clears AutoSaved; setting it to false leaves AutoSaved
                // as it is.
                this.changed = value;
                if (changed && AutoSaved)
                {
                    AutoSaved = false;
                }
            }
        }

        /// <summary>
        /// The attribute is only metadata; the initial false comes from the bool default.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public bool AutoSaved { get; protected set; }

        public OperationLog Logs
        {
            // Requires CurrentProject to be set and returns the first operation log, or null when
            // there are none.
            get { return CurrentProject._OperationLogs.FirstOrDefault(); }
        }

        public bool CreateProject(ProjectManagementModel newProject)
        {
            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                this.LogBehavior("CreateProject");
                // If the hook throws, Saved keeps its previous value and the method returns false.
                this.CreateProjectCore(newProject);
                Loger?.Log(LogType.Info, $"CreateProject {stopwatch.ElapsedMilliseconds.ToString()} msec");
                this.Saved = false;
                return true;
            }
            catch (Exception ex)
            {
                this.Loger?.Log(LogType.Error, ex.Message, ex);
                return false;
            }
        }

        public ProjectManagementModel OpenProject(string projectPath)
        {
            // A missing file returns null before any hook or behavior log is called.
            if (!File.Exists(projectPath))
            {
                this.Loger?.Log(LogType.Info, $"open project fail. the file path [{projectPath}] is not find");
                return null;
            }
            Loger?.Log(LogType.Info, $"start open project[{projectPath}]");
            // Starts empty so the finally block can tell whether GetCsharpProject returned a path.
            string csFile = string.Empty;
            try
            {
                csFile = GetCsharpProject(projectPath);
                Stopwatch sw = Stopwatch.StartNew();
                this.LogBehavior("OpenProject");
                // The hook receives both the path the caller gave and the C# project path derived
                // from it.
                var res = OpenProjectCore(projectPath, csFile);

                this.Loger?.Log(LogType.Info, $"open project [{csFile}] {sw.ElapsedMilliseconds} msec");
                return res;
            }
            catch (Exception ex)
            {
                this.Loger?.Log(LogType.Error, ex.Message, ex);
                return null;
            }
            finally
            {
                // GetCsharpProject may hand back the given path itself, or nothing when it threw;
                // only another path is treated as extracted into a temporary directory, and that
                // whole directory is deleted.
                if (!string.IsNullOrEmpty(csFile) && csFile != projectPath)
                {
                    // For an extracted path such as tmp/x/p.csproj, the whole tmp/x folder and its
                    // contents are removed; a failed delete is only logged and does not change the
                    // returned result.
                    string directory = Path.GetDirectoryName(csFile);
                    try
                    {

                        Directory.Delete(directory, true);
                    }
                    catch (Exception ex)
                    {
                        Loger?.Log(LogType.Error, $"delete project temp directory[{directory}] fail", ex);
                    }
                }
                // Logged on every path, including failures.
                Loger?.Log(LogType.Info, $"open project[{projectPath}] end");
            }
        }

        /// <summary>
        /// The parameter hides the CurrentProject property, so the model passed in is the one
        /// handed to DeleteProjectFile.
        /// </summary>
        public void DeleteProjectFiles(ProjectManagementModel CurrentProject)
        {
            DeleteProjectFile(CurrentProject);
        }
        
        public bool SaveProject(string savePath, EPort in_ePort)
        {
            Loger?.Log(LogType.Info, "ProjectManager SaveProject");

            isSaving = true;
            try
            {
                // Only the exact empty string is rejected here; a null path passes this check.
                if (savePath == "")
                {
                    this.Loger?.Log(LogType.Info, "SaveProject fail project path is null");
                    return false;
                }

                // An already saved and unchanged project counts as success without writing
                // anything, whatever savePath is.
                if (this.Saved && !this.Changed)
                {
                    this.Loger?.Log(LogType.Info, $"SaveProject fail the project[{savePath}] whithout changed");
                    return true;
                }

                if (CurrentProject == null)
                {
                    this.Loger?.Log(LogType.Info, $"SaveProject fail the project[{savePath}] is null");
                    return false;
                }

                Stopwatch stopwatch = Stopwatch.StartNew();
                // Each save gives the project a new Id, assigned before the write, so it remains
                // even if SaveProjectCore throws.
                this.CurrentProject.Id = Guid.NewGuid().ToString();
                SaveProjectCore(savePath, this.CurrentProject, in_ePort, false);
                this.Loger?.Log(LogType.Info, $"SaveProject[{savePath}] {stopwatch.ElapsedMilliseconds} msec");
                // Changed is cleared only after the write returns, so a throwing SaveProjectCore
                // leaves the project marked as changed and unsaved-state unchanged.
                this.Changed = false;
                this.Saved = true;

                return true;
            }
            catch (Exception ex)
            {
                this.Loger?.Log(LogType.Error, ex.Message, ex);
                return false;
            }
            finally
            {
                isSaving = false;
            }
        }

        /// <summary>
        /// Unlike SaveProject, this requires the target file to exist already and always writes,
        /// even when nothing changed.
        /// </summary>
        public bool SaveProjectAs(string savePath, EPort in_ePort)
        {
            Loger?.Log(LogType.Info, "ProjectManager SaveProjectAs");

            isSaving = true;
            try
            {
                if (!File.Exists(savePath))
                {
                    this.Loger?.Log(LogType.Info, $"SaveProject fail the file path [{savePath}] is not find");
                    return false;
                }

                if (CurrentProject == null)
                {
                    this.Loger?.Log(LogType.Info, $"SaveProject fail the project[{savePath}] is null");
                    return false;
                }
                Stopwatch stopwatch = Stopwatch.StartNew();
                this.CurrentProject.Id = Guid.NewGuid().ToString();
                SaveProjectCore(savePath, this.CurrentProject, in_ePort, false);
                this.Loger?.Log(LogType.Info, $"SaveProject[{savePath}] {stopwatch.ElapsedMilliseconds} msec");

                this.Changed = false;
                this.Saved = true;
                return true;
            }
            catch (Exception ex)
            {
                this.Loger?.Log(LogType.Error, ex.Message, ex);
                return false;
            }
            finally
            {
                isSaving = false;
            }
        }

        protected virtual void LogBehavior(string behaviorName)
        {
            // Records only the behavior name, with an empty detail string.
            UserOptLoger.GeneralOperate(behaviorName, string.Empty, false);
        }

        /// <summary>
        /// If the returned path differs from projectFile, OpenProject deletes that path's whole
        /// directory after opening.
        /// </summary>
        protected abstract string GetCsharpProject(string projectFile);

        protected abstract void CreateProjectCore(ProjectManagementModel newProject);

        protected abstract ProjectManagementModel OpenProjectCore(string openProjectPath, string projectPath);

        protected abstract void SaveProjectCore(string savePath, ProjectManagementModel project, EPort in_ePort, bool isAutoSave);

        protected abstract void DeleteProjectFile(ProjectManagementModel project);
        #endregion

        #region Task Template
        //项目切换，需要清除之前的项目信息
        public virtual void ResetProject(ProjectManagementModel pModel, bool isAutoSave)
        {
            // Subclasses offering project switching or auto-save must override all three of these
            // members; otherwise callers get NotSupportedException.
            throw new NotSupportedException("ResetProject");
        }

        //删除之前所有的自动保存项目文件
        public virtual void DeleteAutoSaveProject(string backupProject = "Project")
        {
            throw new NotSupportedException("DeleteAutoSaveProject");
        }

        //执行自动备份操作
        public virtual void AutoSaveProject(EPort in_ePort)
        {
            throw new NotSupportedException("AutoSaveProject");
        }
        #endregion
    }
}
