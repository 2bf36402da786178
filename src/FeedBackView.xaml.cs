/*
 * Feedback window owned by the main window. Its button opens a feedback page in the system
 * browser, preferring a feedback_url app setting over the built-in address. It logs the start and
 * end, logs any exception instead of rethrowing it, and then closes the window whether or not the
 * page opened.
 */
using MovieMaker.Common.Utls;
using MovieMaker.DependencyInjection;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using System;
using System.Windows;

namespace MovieMaker.TemplateModule
{
    public partial class FeedBackView : Window
    {
        private ILog m_logger;
        public FeedBackView()
        {
            InitializeComponent();
            // The logger is resolved from the application's services here, so it exists before any
            // click handler uses it.
            m_logger = DependencyInjection.ApplicationServiceExtensions.GetService<ILog>(Application.Current);
            Owner = Application.Current.MainWindow;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                m_logger.Log(LogType.Info, "template feedback start.", null);
                string url = "https://app.example/feedback/mm/user-feedback.html?en-from=mmm2.3-free";
                var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                // The configured address replaces the default only when the key exists in the
                // executable's appSettings.
                if(config != null && System.Linq.Enumerable.Contains(config.AppSettings.Settings.AllKeys, "feedback_url"))
                {
                    url = config.AppSettings.Settings["feedback_url"].Value;
                }

                SystemWebBrowserUtil.Open(url);
                m_logger.Log(LogType.Info, "template feedback end.", null);
            }
            catch(Exception ex)
            {
                m_logger.Log(LogType.Error, ex.Message, ex);
            }

            this.Close();
        }
    }
}
