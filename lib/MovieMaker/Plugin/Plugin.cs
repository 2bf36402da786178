using System;
using System.Windows;
using System.Windows.Controls;

namespace MovieMaker.Plugin
{
    /// <summary>
    /// An embedded browser.
    /// </summary>
    public interface IBrowserPlugin
    {
        /// <summary>
        /// The browser's element; null until CreateView.
        /// </summary>
        UIElement View { get; }

        void CreateView();

        void RefreshView(string url);
    }

    public interface IPluginController
    {
        IBrowserPlugin BrowserPlugin { get; }
    }

    /// <summary>
    /// The browser plugin over WPF's WebBrowser.
    /// </summary>
    public class BrowserPlugin : IBrowserPlugin
    {
        private WebBrowser m_browser;

        public UIElement View => m_browser;

        public void CreateView()
        {
            m_browser = new WebBrowser();
        }

        public void RefreshView(string url)
        {
            if (m_browser != null && !string.IsNullOrEmpty(url))
            {
                m_browser.Navigate(new Uri(url, UriKind.RelativeOrAbsolute));
            }
        }
    }

    public class PluginController : IPluginController
    {
        public IBrowserPlugin BrowserPlugin { get; } = new BrowserPlugin();
    }
}
