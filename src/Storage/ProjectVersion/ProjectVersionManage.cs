/*
 * Holds the running application's product version, read once at construction, and compares project
 * version strings against it.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace MovieMaker.TemplateModule.Storage.ProjectVersion
{
    public class ProjectVersionManage
    {
        private Version _CurrentVersion;
        public ProjectVersionManage()
        {
            Version v = new Version(FileVersionInfo.GetVersionInfo(Application.ResourceAssembly.Location).ProductVersion);
            this._CurrentVersion = v;
        }

        public string GetCurrentVersion()
        {
            return this._CurrentVersion.ToString();
        }

        /// <summary>
        /// 是否需要进行版本更新(true=需要;false=不需要)
        /// </summary>
        /// <param name="versionStr"></param>
        /// <returns></returns>
        public bool CheckNeedUpdateVersion(string versionStr)
        {
            //把本地的版本号和传入的版本号进行比较，决定是否需要更新
            Version v = new Version(versionStr);
            // True only when the given version is strictly older. Components compare in order and
            // an absent one ranks lower, so "1.2" counts as older than "1.2.0".
            return v < this._CurrentVersion;
        }
    }
}
