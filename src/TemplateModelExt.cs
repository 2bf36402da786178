/*
 * Turns template stage models into view models for display. Each StageModel becomes a
 * StageViewModel with the same name, and each of its clips becomes a ClipViewModel added in the
 * source order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using MovieMaker.LogFactory.ITF;

using MovieMaker.UICommon.Dialog;

using MovieMaker.Communication.ITF;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.Models.Model.Templates;
using MovieMaker.TemplateModule.ViewModels;

namespace MovieMaker.TemplateModule
{
    public static class TemplateModelExt
    {
        public static ObservableCollection<StageViewModel> ToStageViewModel(this List<StageModel> models,
            ILog in_logger,
            IThumb in_thumbService,
            IUserOperateData in_userOperateData, IDialogService in_dialogService,
            IFileOpration in_fileOpration,
            IPCContainer in_ipcContainer)
        {
            var rs = new ObservableCollection<StageViewModel>();
            models.ForEach(a =>
            {
                var stageVM = new StageViewModel(a.Name);
                a.Clips.ForEach(b =>
                {
                    // Every clip view model receives the same service instances that were passed
                    // to this method.
                    var clipVM = new ClipViewModel(b, in_logger, in_thumbService, in_userOperateData, in_dialogService, in_fileOpration, in_ipcContainer);
                    stageVM.Clips.Add(clipVM);
                });
                rs.Add(stageVM);
            });
            // An empty model list gives an empty collection, and a stage with no clips gives a
            // stage view model with no clips.
            return rs;
        }
    }
}
