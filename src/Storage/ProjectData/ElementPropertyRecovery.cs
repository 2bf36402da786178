/*
 * Rewrites the stored width and height of every Element clip on the project's tracks as fractions
 * of the output resolution. Each element clip's "attribute" effect supplies scale.x and scale.y.
 * These are applied to the material's pixel size, and the results are written back into that
 * effect's Property as strings.
 */
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.Models.Model.RatioModel;
using System;
using System.Linq;

namespace MovieMaker.TemplateModule.Storage.ProjectData
{
    /// <summary>
    /// 根据画面比例更新元素素材的大小属性
    /// </summary>
    class ElementPropertyRecovery
    {

        public void UpdateElementsProperty(OperationLog operationLog, AspectRatioModel ratioModel)
        {
            // A null ratio falls back to a default AspectRatioModel, so the calculation never
            // works on a null model.
            AspectRatioModel aspectRatioModel = ratioModel ?? new AspectRatioModel();
            if (operationLog.Tracks == null || !operationLog.Tracks.Any())
                return;
            foreach (AddTrackContent track in operationLog.Tracks)
            {
                foreach (AddClipContent clipContent in track.Segments)
                {
                    if (clipContent.RawModel._Type == MovieMaker.Models.MaterialType.Element)
                        this.UpdateElementsResizeProperty(clipContent, aspectRatioModel);
                }
            }
        }

        #region 更新大小/缩放
        private void UpdateElementsResizeProperty(AddClipContent clipContent, AspectRatioModel ratioModel)
        {
            // Only the first effect titled "attribute" is updated; without one, or with a null
            // Property, the clip is left untouched.
            AddFilterContent filterContent = clipContent.EffectIds.FirstOrDefault(t => t.Title == "attribute");
            if (filterContent == null || filterContent.Property == null)
                return;
            double scaleX;
            double scaleY;
            GetElementScale(filterContent, out scaleX, out scaleY);
            double widthScale;
            double heightScale;
            CalculateElementSize(scaleX, scaleY, clipContent.RawModel.Width, clipContent.RawModel.Height, ratioModel, out widthScale, out heightScale);
           
            filterContent.Property["width"] = string.Format("{0}", widthScale);
            filterContent.Property["height"] = string.Format("{0}", heightScale);
        }

        private void GetElementScale(AddFilterContent filterContent, out double scaleX, out double scaleY)
        {
            scaleX = 1.0;
            scaleY = 1.0;
            // Both keys must be present to be used; if either is missing the scale stays 1.0 on
            // both axes. Values are parsed with the current culture.
            if (filterContent.Property.ContainsKey("scale.x") && filterContent.Property.ContainsKey("scale.y"))
            {
                scaleX = double.Parse(filterContent.Property["scale.x"].ToString());
                scaleY = double.Parse(filterContent.Property["scale.y"].ToString());
            }

        }

        /// <summary>
        /// 根据scale算出大小
        /// </summary>
        private void CalculateElementSize(double scaleX, double scaleY, int materialWidth, int materialHeight, AspectRatioModel ratioModel, out double widthScale, out double heightScale)
        {
            // The ratio cancels out of the width: widthScale is materialWidth * scaleX / 1920, so
            // a 960 px element at scale 1 gives 0.5 at any output width. The height keeps
            // ResolutionWidth / 1920 over ResolutionHeight, so 540 px at 1280x720 gives 540 * 1280
            // / 1920 / 720 = 0.5. Both are rounded to four decimals.
            double GetRatio = (double)ratioModel.ResolutionWidth / 1920;
            double draggingWidth = materialWidth * scaleX;
            double draggingHeight = materialHeight * scaleY;
            double szView_After_WIDTH = draggingWidth * GetRatio;
            double szView_After_HEIGHT = draggingHeight * GetRatio;
            widthScale = Math.Round(szView_After_WIDTH / (double)ratioModel.ResolutionWidth, 4);
            heightScale = Math.Round(szView_After_HEIGHT / (double)ratioModel.ResolutionHeight, 4);
        }

        #endregion
    }
}
