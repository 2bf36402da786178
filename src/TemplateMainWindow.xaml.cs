/*
 * Shows the template list in a window owned by the main window and filters the list by name as the
 * user types. The constructor builds its own project manager from application services, gives it
 * to the view model, and subscribes to messenger tokens for searching and closing. Once the window
 * has loaded, SetFilter attaches a NameFilter to the list's default collection view. DoSearch then
 * only changes that filter's text and refreshes the view, so a search that arrives before loading
 * does nothing.
 */
using MovieMaker.Common.Utls;
using MovieMaker.DependencyInjection;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.Model;
using MovieMaker.MVVM;
using MovieMaker.TemplateModule.Storage;
using MovieMaker.TemplateModule.ViewModels;
using MovieMaker.UICommon.Infrastructure;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MessageTokenType = MovieMaker.Models.Model.EnumType.MessageTokenType;

namespace MovieMaker.TemplateModule
{
    /// <summary>
    /// Interaction logic for TemplateMainWindow.xaml
    /// </summary>
    public partial class TemplateMainWindow : MetroView, IModalWindow
    {
        #region private member

        /// <summary>
        /// Set by SetFilter; it stays null until the window has loaded, and while it is null
        /// DoSearch does nothing.
        /// </summary>
        private NameFilter m_filter;
        private TemplateMainWindowVM m_vm;
        private bool m_sendMsgFlag;

        #endregion

        #region public member

        public bool? Result { get; private set; }

        public IProjectManager ProjectManager { get; private set; }

        public TemplateMainWindow(bool sendMsgFlag = true)
        {
            this.InitializeComponent();

            // An owned window stays above its owner and is closed along with it.
            this.Owner = Application.Current.MainWindow;

            var logger = Application.Current.GetService<ILog>();
            var ipcContainer = Application.Current.GetService<MovieMaker.Communication.ITF.IPCContainer>();
            var thumbService = Application.Current.GetService<IThumb>();
            var userOperateData = Application.Current.GetService<IUserOperateData>();
            var fileOpration = Application.Current.GetService<IFileOpration>();
            var rotateFlipStateManager = Application.Current.GetService<IRotateFlipStateManager>();

            m_sendMsgFlag = sendMsgFlag;
            // Each window gets a new project manager built from the shared services.
            ProjectManager = new ProjectManagerImpl(logger, userOperateData, fileOpration, thumbService, ipcContainer, new VideoTemplateService(logger), rotateFlipStateManager);

            m_vm = new TemplateMainWindowVM(ProjectManager);

            this.DataContext = m_vm;
            m_vm.View = this;

            // Search and close requests arrive as string messages under these tokens; the close
            // handler ignores the message text.
            Messenger.Default.Register<string>(this, "Tpl_Token_DoSearch", DoSearch);

            Messenger.Default.Register<string>(this, "Tpl_Token_CloseTemplateMainWindow", (agrs) =>
            {
                Close();
            });

            Unloaded += (s, e) =>
            {
                // Removing every handler registered for this window keeps the messenger from
                // calling into a window that is gone.
                Messenger.Default.Unregister(this);
            };

            Loaded += (s, e) =>
            {
                // The filter can only be set up once the list's collection view exists, so setup
                // waits until the window has loaded.
                SetFilter();
            };


            Messenger.Default.Send<string>(string.Empty, MessageTokenType.ShowBottomBar);
            UseTheScrollViewerScrolling(DetailList);

            // Shrinks the window to the size ScreenUtil reports for the main window's screen if
            // the designed size does not fit.
            System.Drawing.Size workingSize = ScreenUtil.GetCurrentScreenSize(Application.Current.MainWindow, true);
            if (workingSize.Height < this.Height)
            {
                this.Height = workingSize.Height;
            }
            if (workingSize.Width < this.Width)
            {
                this.Width = workingSize.Width;
            }

        }

        private void DoSearch(string keyWords)
        {
            var lcView = CollectionViewSource.GetDefaultView(DetailList.ItemsSource) as ListCollectionView;
            if (lcView != null)
            {
                if (m_filter == null)
                {
                    return;
                }
                m_filter.NameTxt = keyWords;
                lcView.Refresh();
                // The no-results hint shows only when the filter keeps nothing; for example, a
                // search text that no template name contains leaves Count at 0, which gives
                // Visible.
                m_vm.SearchResult = lcView.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnFullFeatureMode_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // DragMove needs the left button held down, so other mouse moves are marked
                // handled here, and any exception DragMove throws is ignored.
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    e.Handled = true;
                    return;
                }
                DragMove();
            }
            catch (Exception)
            {
            }
        }

        private void txtBxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            DoSearch(m_vm.SearchTxt);
        }

        public string ModuleName { get { return "TemplateModule"; } }

        public string RegionName { get { return "None"; } }

        #endregion

        private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection can change during setup, before the list view exists; in that case
            // filtering waits for the Loaded handler.
            if (!IsLoaded)
            {
                e.Handled = true;
                return;
            }
            SetFilter();
        }

        private void SetFilter()
        {
            // The default view belongs to the current ItemsSource, so each source gets its own
            // filter, and the current search text is applied again right away.
            var lcView = CollectionViewSource.GetDefaultView(DetailList.ItemsSource) as ListCollectionView;
            if (lcView != null)
            {
                // Live filtering on Name checks an item again when its name changes, without a
                // manual Refresh.
                lcView.IsLiveFiltering = true;
                lcView.LiveFilteringProperties.Add("Name");
                m_filter = new NameFilter(string.Empty);
                lcView.Filter = m_filter.FilterItem;
                DoSearch(m_vm.SearchTxt);
            }
        }



        #region Border转发DetailList的滚轮事件
        /// <summary>
        /// Border转发DetailList的滚轮事件
        /// </summary>
        /// <param name="fElement"></param>
        public void UseTheScrollViewerScrolling(FrameworkElement fElement)
        {
            // The wheel event is copied and raised again as a bubbling MouseWheel event from the
            // element itself, so its ancestors receive scrolling that an inner scroll viewer could
            // otherwise keep.
            fElement.PreviewMouseWheel += delegate (object sender, MouseWheelEventArgs e)
            {
                MouseWheelEventArgs e2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                e2.RoutedEvent = MouseWheelEvent;
                e2.Source = sender;
                fElement.RaiseEvent(e2);
            };
        }
        #endregion
    }
}
