using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using MovieMaker.Communication;
using MovieMaker.Models.Base;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.Model.EnumType;
using Newtonsoft.Json;

namespace MovieMaker.Models.JsonModels
{
    /// <summary>
    /// Rotate and flip state of a clip.
    /// </summary>
    public class AttributeInfo
    {
        public object CurrentState { get; set; }

        public object OriginalState { get; set; }

        public AddFilterContent FilterRotate { get; set; }
    }

    /// <summary>
    /// Frame size of a sub clip.
    /// </summary>
    public class Profile
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }

    /// <summary>
    /// One clip of the engine timeline.
    /// </summary>
    [KnownType(typeof(AlertClip))]
    [KnownType(typeof(AddMultClipContent))]
    [KnownType(typeof(AddMultClipContent.SubClip))]
    public class AddClipContent : ContentBase
    {
        public string Resource { get; set; }

        public string MltService { get; set; }

        public string Title { get; set; }

        public string Type { get; set; }

        public int Index { get; set; }

        public int BeginTime { get; set; }

        public int EndTime { get; set; }

        public string BlankLength { get; set; }

        /// <summary>
        /// True for a template's placeholder media that the user has not replaced.
        /// </summary>
        public bool PlaceholderMedia { get; set; }

        public AttributeInfo AttributeInfo { get; set; }

        public List<AddFilterContent> EffectIds { get; set; } = new List<AddFilterContent>();

        /// <summary>
        /// The AlterClip payload that puts this clip's media at the given frames and slot.
        /// </summary>
        public AlertClip ToAlterClip(string inPoint, string outPoint, int index)
        {
            return new AlertClip
            {
                ID = ID,
                In = inPoint,
                Out = outPoint,
                Index = index,
                IndexOld = Index,
                TrackID = TrackID,
                Resource = Resource,
                MltService = MltService,
                Title = Title,
                Type = Type,
                BeginTime = BeginTime,
                EndTime = EndTime,
                BlankLength = BlankLength,
                RawModel = RawModel,
                AttributeInfo = AttributeInfo,
                EffectIds = EffectIds
            };
        }
    }

    /// <summary>
    /// AlterClip payload; IndexOld is the slot the clip had before.
    /// </summary>
    public class AlertClip : AddClipContent
    {
        public int IndexOld { get; set; }
    }

    /// <summary>
    /// A photo-album clip made of sub clips.
    /// </summary>
    public class AddMultClipContent : AddClipContent
    {
        public string Length { get; set; }

        public string Repeat { get; set; }

        public string RepeatHead { get; set; }

        public string RepeatTail { get; set; }

        public string BlankLen { get; set; }

        public Dictionary<object, object> Property { get; set; } = new Dictionary<object, object>();

        public string TransitionId { get; set; }

        public object FilterContent { get; set; }

        public List<SubClip> SubClips { get; set; } = new List<SubClip>();

        /// <summary>
        /// One slot of a photo album.
        /// </summary>
        public class SubClip : AddClipContent
        {
            public string TrackIn { get; set; }

            public string TrackOut { get; set; }

            public Profile Profile { get; set; } = new Profile();

            [IgnoreDataMember, JsonIgnore, XmlIgnore]
            public AddClipContent ClipData => this;
        }
    }

    /// <summary>
    /// An effect or filter on a clip or a track.
    /// </summary>
    [KnownType(typeof(AnimationModel))]
    public class AddFilterContent
    {
        public string ID { get; set; }

        public string In { get; set; }

        public string Out { get; set; }

        public string Title { get; set; }

        public string TrackID { get; set; }

        public int Index { get; set; }

        public int TrackIndex { get; set; }

        public int BeginTime { get; set; }

        public int EndTime { get; set; }

        public string FilterType { get; set; }

        public Dictionary<object, object> Property { get; set; } = new Dictionary<object, object>();

        public MaterialModel RawModel { get; set; }

        /// <summary>
        /// The AlterFilter payload: the filter's ids, frames and properties.
        /// </summary>
        public object ToAlterContent()
        {
            return new
            {
                ID,
                In,
                Out,
                Title,
                TrackID,
                Index,
                FilterType,
                Property = Property.ToDictionary(x => x.Key.ToString(), x => x.Value)
            };
        }
    }

    /// <summary>
    /// An animation filter that carries its own clip.
    /// </summary>
    public class AnimationModel : AddFilterContent
    {
        public AddClipContent ClipContent { get; set; }
    }

    public class AddTransitionContent
    {
        public string ID { get; set; }

        public string In { get; set; }

        public string Out { get; set; }

        public string Title { get; set; }

        public int Index_A { get; set; }

        public int Index_B { get; set; }

        public string TrackID_A { get; set; }

        public string TrackID_B { get; set; }

        public TransitionCategory TrackType { get; set; }

        public Dictionary<object, object> Property { get; set; } = new Dictionary<object, object>();

        public MaterialModel RawModel { get; set; }
    }

    public class AudioClipContent
    {
        public AddClipContent ClipData { get; set; }

        public AddTransitionContent TranContent { get; set; }
    }

    public class AddTrackContent
    {
        public AddTrackContent()
        {
        }

        public AddTrackContent(TrackType type, string id, bool isMain)
        {
            Type = type;
            ID = id;
            IsMain = isMain;
        }

        public TrackType Type { get; set; }

        public string ID { get; set; }

        public bool IsMain { get; set; }

        public int Level { get; set; }

        public List<AddClipContent> Segments { get; set; } = new List<AddClipContent>();
    }

    /// <summary>
    /// The clips of the timeline.
    /// </summary>
    public class TrackVideos : List<AddClipContent>
    {
        /// <summary>
        /// Copies value onto every clip that matches.
        /// </summary>
        public void Update(Func<AddClipContent, bool> match, Action<AddClipContent, AddClipContent> update, AddClipContent value)
        {
            foreach (var clip in this.Where(match).ToList())
            {
                update(clip, value);
            }
        }

        /// <summary>
        /// Makes each clip's end time follow from its start time and its frames.
        /// </summary>
        public void SynchronousData()
        {
            foreach (var clip in this)
            {
                if (int.TryParse(clip.In, out int inPoint) && int.TryParse(clip.Out, out int outPoint))
                {
                    clip.EndTime = clip.BeginTime + outPoint - inPoint;
                }
            }
        }
    }

    public class VideoTracks : List<AddTrackContent>
    {
    }

    /// <summary>
    /// AlterMultiClip payload: the changed sub clips of a photo album, from the given sub clip on.
    /// </summary>
    public class AlterMultiClipContent
    {
        public AlterMultiClipContent(AddMultClipContent parent, int startIndex, List<AddMultClipContent.SubClip> subClips)
        {
            ID = parent?.ID;
            TrackID = parent?.TrackID;
            StartIndex = startIndex;
            SubClips = subClips;
        }

        public string ID { get; set; }

        public string TrackID { get; set; }

        public int StartIndex { get; set; }

        public List<AddMultClipContent.SubClip> SubClips { get; set; }
    }

    /// <summary>
    /// UpdateBG payload: a new background image for an element.
    /// </summary>
    public class Update3DBGContent
    {
        public Update3DBGContent(string id, string imagePath)
        {
            ID = id;
            ImagePath = imagePath;
        }

        public string ID { get; set; }

        public string ImagePath { get; set; }
    }

    /// <summary>
    /// SNAPPIC payload: grab frame Position of FileName into OutFile.
    /// </summary>
    public class SnapPicContent
    {
        public string FileName { get; set; }

        public string OutFile { get; set; }

        public int Position { get; set; }

        public string Profile { get; set; }
    }

    /// <summary>
    /// OpenProject and SAVE_PROJECT payload.
    /// </summary>
    public class ProjectContent
    {
        public string FileName { get; set; }
    }

    /// <summary>
    /// One action of a multi-action command.
    /// </summary>
    public class JsonActionBase : IAction
    {
        public JsonActionBase(MovieCommand command)
        {
            Command = command;
        }

        public JsonActionBase(MovieCommand command, object content) : this(command)
        {
            Content = content;
        }

        public MovieCommand Command { get; set; }

        public object Content { get; set; }
    }
}
