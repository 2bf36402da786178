/*
 * Declares a service that generates a video template from a project model under a given template
 * name, returning a bool.
 */
using MovieMaker.Models.Model.ProjectManagementModel;

namespace MovieMaker.TemplateModule.Storage
{
    public interface IVideoTemplateService
    {
        /// <summary>
        /// 打开文件所在目录
        /// </summary>
        void OpenTplPath();

        bool GenerateTemplate(string tpName, ProjectManagementModel pModel);
    }
}
