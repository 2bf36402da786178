using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MovieMaker.UICommon
{
    /// <summary>
    /// Progress window: runs the work on a BackgroundWorker and closes when it ends; Cancel asks
    /// the work to stop.
    /// </summary>
    public class LoadRawData : Window
    {
        private readonly ProgressBar m_bar = new ProgressBar { Height = 16, Minimum = 0, Maximum = 100 };
        private readonly TextBlock m_text = new TextBlock { Margin = new Thickness(0, 0, 0, 8) };
        private readonly BackgroundWorker m_worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        public LoadRawData()
        {
            Title = "Loading";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current?.MainWindow;

            var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 72, Margin = new Thickness(0, 8, 0, 0) };
            cancel.Click += (s, e) => m_worker.CancelAsync();
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(m_text);
            panel.Children.Add(m_bar);
            panel.Children.Add(cancel);
            Content = panel;

            m_worker.ProgressChanged += (s, e) =>
            {
                m_bar.Value = e.ProgressPercentage;
                if (e.UserState is string text)
                {
                    m_text.Text = text;
                }
            };
            m_worker.RunWorkerCompleted += (s, e) => Close();
            Closing += (s, e) =>
            {
                if (m_worker.IsBusy)
                {
                    m_worker.CancelAsync();
                    e.Cancel = true;
                }
            };
            Loaded += (s, e) => m_worker.RunWorkerAsync();
        }

        public void SetMaxnum(int max)
        {
            m_bar.Maximum = max;
        }

        public void DoWork(DoWorkEventHandler work)
        {
            m_worker.DoWork += work;
        }
    }
}
