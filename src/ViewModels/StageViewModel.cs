/*
 * Groups a named list of ClipViewModel items. Dispose disposes every clip and then sets Clips to
 * null.
 */
using System;
using System.Collections.Generic;

namespace MovieMaker.TemplateModule.ViewModels
{
    public class StageViewModel: IDisposable
    {
        public string Name { get; set; }

        public List<ClipViewModel> Clips { get; set; }

        public StageViewModel()
        {
            Clips = new List<ClipViewModel>();
        }

        public StageViewModel(string name) : this()
        {
            Name = name;
        }

        public void Dispose()
        {
            // Because Clips is null after the first Dispose, a second call skips the loop.
            if (Clips != null)
            {
                Clips.ForEach(a => { a.Dispose(); });
                Clips = null;
            }
        }
    }
}
