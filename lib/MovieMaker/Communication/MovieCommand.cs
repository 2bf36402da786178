namespace MovieMaker.Communication
{
    /// <summary>
    /// Engine commands, as the engine spells them.
    /// </summary>
    public enum MovieCommand
    {
        UpdateBG,
        AlterClip,
        ALTERCLIP,
        AlertClip,
        AlterMultiClip,
        AlterMultClip,
        ALTERTPLMULTICLIP,
        AlterFilter,
        AlertFilter,
        Fullscreen,
        AddMultiClip,
        AddClip,
        AddTransition,
        AddFilter,
        CreateTrack,
        ResetBase,
        AddTrack,
        SNAPPIC,
        STOPCONSUMER,
        STARTCONSUMER,
        OpenProject,
        MultiCommand,
        MutilAction,
        SetTemplateModuleEnabled,
        SAVE_PROJECT,
        TemplateChangeClip,
        NormalProjectTemplateClose,
        ClearMultTimeLine,
        ClearTimeLine,

        // Playback on a port; Play, Pause and Seek carry a frame.
        Play,
        Pause,
        Stop,
        Seek,
        SetVolume,
        ResizeWin,
        GetLength,

        // Rendering of the project open on a port into the file in the content.
        Export,
        GetExportProgress,
        StopExport
    }
}
