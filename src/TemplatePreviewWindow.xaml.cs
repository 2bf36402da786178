/*
 * Previews one template in a hosted browser view and lets the user go back or continue with it.
 * The browser view comes from a shared plugin controller. It is created once, on first use, put
 * into this window when the window opens, and detached again when the window closes. Continuing
 * closes the window and then runs the supplied command with the template.
 */
using MovieMaker.DependencyInjection;
using MovieMaker.Models.Model.Templates;
using MovieMaker.Plugin;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MovieMaker.TemplateModule
{
    /// <summary>
    /// TemplatePreviewWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TemplatePreviewWindow : Window
    {
        #region private member

        private TemplateModel m_tplCurrentModel;
        private ICommand m_nextCmd;
        private IPluginController m_pluginController;

        #endregion

        #region ctor

        public TemplatePreviewWindow(ICommand nextCmd, TemplateModel tplCurrentModel) : this()
        {
            m_nextCmd = nextCmd;
            m_tplCurrentModel = tplCurrentModel;
            LoadADAsync(m_tplCurrentModel.URL);
        }

        protected TemplatePreviewWindow()
        {
            InitializeComponent();
            m_pluginController = Application.Current.GetService<IPluginController>();
            // Single needs exactly one active window and throws if there are none or more than
            // one.
            this.Owner = Application.Current.Windows.OfType<Window>().Single(w => w.IsActive);
        }
        #endregion

        private void LoadADAsync(string url)
        {
            Task.Factory.StartNew(() =>
            {
                // The work goes straight back to the UI thread, because the browser view is a UI
                // element and must be created and placed there.
                Dispatcher.Invoke(new Action(() =>
                {
                    if (m_pluginController.BrowserPlugin.View == null)
                    {
                        m_pluginController.BrowserPlugin.CreateView();
                    }
                    m_pluginController.BrowserPlugin.RefreshView(url);
                    browserMain.Child = m_pluginController.BrowserPlugin.View;
                }));

            });
        }
        #region UI Event

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            if (m_nextCmd != null && m_tplCurrentModel != null)
            {
                m_nextCmd.Execute(m_tplCurrentModel);
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion


        #region Overridden

        protected override void OnClosed(EventArgs e)
        {
            m_pluginController.BrowserPlugin?.RefreshView("https://about.html");
            // The browser is pointed at a fixed page and the shared view is detached here, so that
            // another window can host it next time.
            browserMain.Child = null;
            base.OnClosed(e);
        }
        #endregion

    }
}
