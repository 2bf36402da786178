/*
 * Holds the state of a template edit session: the project model, its stages, the imported videos,
 * the playback view model and flags for unsaved changes and auto-save.
 */
using System.Collections.ObjectModel;
using MovieMaker.Models.Interfaces;
using System.ComponentModel;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.ProjectManagementModel;
using MovieMaker.MVVM;

namespace MovieMaker.TemplateModule.ViewModels
{
    public class TemplateEditViewModel : ViewModelBase
    {
        public ProjectManagementModel ProjectModel { get; set; }

        public string NullFile { get; set; }

        private ObservableCollection<StageViewModel> _stages = new ObservableCollection<StageViewModel>();

        public ObservableCollection<StageViewModel> Stages
        {
            get => _stages;
            // Replacing the collection raises no change notification, unlike setting PlayInfoVM.
            set { _stages = value; }
        }

        public TrackVideos ImportVideos { get; set; }

        private IPlayInfo _playInfoVM;

        public IPlayInfo PlayInfoVM
        {
            get => _playInfoVM;
            set
            {
                _playInfoVM = value;
                OnPropertyChanged(() => PlayInfoVM);
            }
        }

        public AddMultClipContent AddMultContent { get; set; }

        private bool changed;

        public bool Changed
        {
            get { return changed; }
            // Setting Changed to true clears AutoSaved; setting it to false leaves AutoSaved as it
            // is.
            set 
            {
                changed = value; 
                if (changed && AutoSaved)
                {
                    AutoSaved = false;
                }
            }
        }

        /// <summary>
        /// DefaultValue is only metadata and assigns nothing; AutoSaved starts false like any bool.
        /// </summary>
        [DefaultValue(false)]
        public bool AutoSaved { get; set; }

        public TemplateEditViewModel()
        {
            ImportVideos = new TrackVideos();
            // A new instance starts marked as changed, so AutoSaved is false.
            this.Changed = true;
        }
    }
}
