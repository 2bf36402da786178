/*
 * Contracts for two services. IPlay controls preview playback and reports status and frame
 * progress through events. ITemplateRepository lists local and downloadable templates, fills in a
 * downloaded one and reads a single descriptor. PlayManager and TemplateRepository implement them.
 */
using System;
using System.Collections.Generic;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model.Templates;

namespace MovieMaker.Bll.Interfaces
{
    /// <summary>
    /// Preview playback on one engine port.
    /// </summary>
    public interface IPlay
    {
        PlayStatus Status { get; }

        int CurrentFrameNo { get; }

        int TotalFrameNo { get; }

        event EventHandler<PlayProgressInfo> OnPlayProgressChanged;

        event EventHandler<PlayStatus> OnPlayStatusChanged;

        /// <summary>
        /// In PlayManager this resizes the output, re-reads the length and then either plays from
        /// the frame or stays paused on it.
        /// </summary>
        void RePlay(int width, int height, int frame, bool play);

        void Play(int frame);

        void Pause();

        void Stop();

        void Back();

        void Next();

        void Seek(int frame);

        bool SetVolume(double volume);

        void ResizeWin(int width, int height);
    }

    /// <summary>
    /// The templates on disk and in the download catalog.
    /// </summary>
    public interface ITemplateRepository
    {
        List<TemplateModel> GetAllTpls();

        void LoadDnldTpl(TemplateModel model);

        TemplateModel ConvertModelFromXml(string xmlFile);
    }
}
