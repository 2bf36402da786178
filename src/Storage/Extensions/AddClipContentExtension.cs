/*
 * Extension helpers over the project's operation log and its clip records. Two methods read and
 * write a clip's Resource, which for the "timewarp" service may carry an extra colon-separated
 * leading segment that is kept on write and dropped on read. The rest collect RawModel or clip
 * lists from the Tracks' segments or from the flat _videos, _Audios, _SeparationAudios,
 * _transitions and _filters lists. Each of these returns a new list built from the stored objects
 * and leaves the log itself unchanged.
 */
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model.ProjectManagementModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MovieMaker.TemplateModule.Storage.Extensions
{
    public static class AddClipContentExtension
    {
        /// <summary>等速度素材和普通素材操作的resource属性有区别, 设置的方法抽象出来</summary>
        /// <param name="addClip"></param>
        /// <param name="newResource"></param>
        public static void SetResources(this AddClipContent addClip, string newResource)
        {
            // A null or blank Resource is left as it is, so this setter never fills in a resource
            // that was not already there.
            if (string.IsNullOrWhiteSpace(addClip.Resource))
                return;

            // Any service other than "timewarp" holds the plain resource, so it is replaced whole.
            if (addClip.MltService != "timewarp")
            {
                addClip.Resource = newResource;
                return;
            }

            string prefix = "";
            // Only a value that splits into exactly three colon parts keeps its first part:
            // "x:C:\a.mp4" set to "D:\b.mp4" becomes "x:D:\b.mp4". With any other count the prefix
            // stays empty and the new value replaces everything, so "x:a.mp4" becomes just the new
            // value.
            string[] resources = addClip.Resource.Split(':');
            if (resources.Length == 3)
            {
                prefix = resources[0] + ":";
            }

            addClip.Resource = prefix + newResource;
        }

        /// <summary>等速度素材和普通素材操作的resource属性有区别，获取的方法抽象出来</summary>
        /// <param name="addClip"></param>
        /// <returns></returns>
        public static string GetResources(this AddClipContent addClip)
        {
            // Mirrors SetResources: blank values and non-timewarp clips return Resource unchanged.
            if (string.IsNullOrWhiteSpace(addClip.Resource) || addClip.MltService != "timewarp")
                return addClip.Resource;

            var resources = addClip.Resource;
            string[] parts = addClip.Resource.Split(':');
            // With three parts the first is dropped and the other two are rejoined, e.g.
            // "x:C:\a.mp4" reads as "C:\a.mp4"; any other count returns the whole string.
            if (parts.Length == 3)
            {
                resources = parts[1] + ":" + parts[2];
            }

            return resources;
        }

        /// <summary>获取工程中的视频素材和音频素材RawModles</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<MaterialModel> GetTracksRawModels(this OperationLog operationLog)
        {
            // Only a null Tracks yields null here. An empty Tracks gives an empty list, unlike the
            // underscore-prefixed getters below, which return null when their list is empty.
            if (operationLog.Tracks == null || operationLog.Tracks.Count < 0)
                return null;

            List<MaterialModel> materialModels = new List<MaterialModel>();
            // Tracks with null or empty Segments are skipped; the rest contribute each segment's
            // RawModel in track order, then segment order.
            operationLog.Tracks.Where(item => item.Segments != null && item.Segments.Count > 0).ToList()
                .ForEach(track => materialModels.AddRange(track.Segments.Select(s => s.RawModel).ToList()));

            return materialModels;
        }

        /// <summary>获取工程中的视频素材和音频素材ClipModles</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<AddClipContent> GetTracksClipModels(this OperationLog operationLog)
        {
            // Same null and empty handling as GetTracksRawModels, but the segment clips themselves
            // are collected rather than their RawModels.
            if (operationLog.Tracks == null || operationLog.Tracks.Count < 0)
                return null;

            List<AddClipContent> materialModels = new List<AddClipContent>();
            operationLog.Tracks.Where(item => item.Segments != null && item.Segments.Count > 0).ToList()
                .ForEach(track => materialModels.AddRange(track.Segments.ToList()));

            return materialModels;
        }

        /// <summary>获取工程中的视频素材列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<MaterialModel> GetVideoTracksRawModels(this OperationLog operationLog)
        {
            // Null or empty _videos gives null, not an empty list, so callers must check the
            // result for null.
            if (operationLog._videoTracks == null || operationLog._videoTracks.Count <= 0)
                return null;

            return operationLog._videoTracks.Select(vt => vt.RawModel).ToList();
        }

        /// <summary>获取工程中的转场素材列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<MaterialModel> GetTransitionsRawModels(this OperationLog operationLog)
        {
            if (operationLog._transitions == null || operationLog._transitions.Count <= 0)
                return null;

            return operationLog._transitions.Select(t => t.RawModel).ToList();
        }

        /// <summary>获取工程中分离的音频素材的RawMode列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<MaterialModel> GetSeparationAudiosRawModels(this OperationLog operationLog)
        {
            // Audio entries hold their clip in ClipData, so the RawModel is reached one level
            // deeper than for videos.
            if (operationLog._SeparationAudios == null || operationLog._SeparationAudios.Count <= 0)
                return null;

            return operationLog._SeparationAudios.Select(s => s.ClipData.RawModel).ToList();
        }

        /// <summary>获取工程中的自定义滤镜素材的RawModle列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<MaterialModel> GetFiltersRawModels(this OperationLog operationLog)
        {
            if (operationLog._filters == null || operationLog._filters.Count <= 0)
                return null;

            return operationLog._filters.Select(f => f.RawModel).ToList();
        }

        /// <summary>获取工程中的音频素材RawModel列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<MaterialModel> GetAudiosRawModels(this OperationLog operationLog)
        {
            if (operationLog._Audios == null || operationLog._Audios.Count <= 0)
                return null;

            return operationLog._Audios.Select(a => a.ClipData.RawModel).ToList();
        }

        /// <summary>获取工程中的音频素材ClipModel列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<AddClipContent> GetAudiosClipModels(this OperationLog operationLog)
        {
            if (operationLog._Audios == null || operationLog._Audios.Count <= 0)
                return null;

            return operationLog._Audios.Select(a => a.ClipData).ToList();
        }

        /// <summary>获取工程中的视频素材RawModel列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<MaterialModel> GetVideosRawModels(this OperationLog operationLog)
        {
            if (operationLog._videos == null || operationLog._videos.Count <= 0)
                return null;

            return operationLog._videos.Select(v => v.RawModel).ToList();
        }

        /// <summary>获取工程中的视频素材ClipModel列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<AddClipContent> GetVideosClipModels(this OperationLog operationLog)
        {
            if (operationLog._videos == null || operationLog._videos.Count <= 0)
                return null;

            // The new list holds the same clip objects as _videos, so edits to its items show in
            // the log, but adding or removing items does not.
            return operationLog._videos.Select(v => v).ToList();
        }

        /// <summary>获取工程中的子素材的RawMode列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<MaterialModel> GetSubClipsRawModels(this OperationLog operationLog)
        {
            if (operationLog._videos == null || operationLog._videos.Count <= 0)
                return null;

            List<MaterialModel> materialModels = new List<MaterialModel>();

            operationLog._videos.ForEach(v =>
            {
                // Only entries that are AddMultClipContent contribute, each adding all its
                // SubClips' RawModels. A log with videos but no multi clips returns an empty list,
                // not null.
                var multClip = v as AddMultClipContent;
                if (multClip == null)
                    return;
                var subes = multClip.SubClips.Select(s => s.RawModel);
                materialModels.AddRange(subes);
            });

            return materialModels;
        }

        /// <summary>获取工程中的子素材的ClipModle列表</summary>
        /// <param name="operationLog">当前工程的操作记录</param>
        /// <returns></returns>
        public static List<AddClipContent> GetSubClipModels(this OperationLog operationLog)
        {
            if (operationLog._videos == null || operationLog._videos.Count <= 0)
                return null;

            List<AddClipContent> materialModels = new List<AddClipContent>();

            operationLog._videos.ForEach(v =>
            {
                // A multi clip passes both checks, so it adds its sub clips followed by itself; a
                // plain clip adds only itself, and a null entry adds nothing.
                if (v is AddMultClipContent)
                {
                    var subes = (v as AddMultClipContent).SubClips.Select(s => s).ToList();
                    materialModels.AddRange(subes);
                }
                if (v is AddClipContent)
                {
                    materialModels.Add(v);
                }
            });

            return materialModels;
        }

    }
}
