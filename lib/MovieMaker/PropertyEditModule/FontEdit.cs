using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;

namespace MovieMaker.PropertyEditModule.Components.FontPropertyEdit
{
    /// <summary>
    /// One caption box of a text effect, shown on a DiagramCanvas.
    /// </summary>
    public class FontCanvasItem : ContentControl
    {
        private readonly TextBlock m_text = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
        private string m_textContent = "";

        public FontCanvasItem()
        {
            Content = m_text;
            BorderThickness = new Thickness(1);
            BorderBrush = Brushes.Transparent;
            Background = Brushes.Transparent;
        }

        /// <summary>
        /// The caption; lines are separated by "\r\n", as in a TextBox.
        /// </summary>
        public string TextContent
        {
            get { return m_textContent; }
            set
            {
                m_textContent = value ?? "";
                m_text.Text = m_textContent;
            }
        }
    }

    /// <summary>
    /// Edits the captions of a text effect's page: each &lt;div class="caption"&gt; of the page is
    /// one item, placed by its style's left, top, width and height, its lines split by &lt;br/&gt;.
    /// </summary>
    public class FontEditManagement
    {
        private readonly ILog m_logger;

        public FontEditManagement(ILog logger)
        {
            m_logger = logger;
        }

        public FontCanvasItem SelectItem { get; private set; }

        /// <summary>
        /// The selected characters of SelectItem, from SetSelectionText.
        /// </summary>
        public int SelectionStart { get; private set; }

        public int SelectionLength { get; private set; }

        public event EventHandler TextSelectionChanged;

        public void SetSelectionItem(FontCanvasItem item)
        {
            SelectItem = item;
            SelectionStart = 0;
            SelectionLength = 0;
        }

        public void AddText(int line, int offset, string text)
        {
            if (SelectItem == null)
            {
                return;
            }
            string content = SelectItem.TextContent;
            SelectItem.TextContent = content.Insert(IndexOf(content, line, offset), text);
        }

        public void RemoveText(int startLine, int startOffset, int endLine, int endOffset)
        {
            if (SelectItem == null)
            {
                return;
            }
            string content = SelectItem.TextContent;
            int start = IndexOf(content, startLine, startOffset);
            int end = IndexOf(content, endLine, endOffset);
            SelectItem.TextContent = content.Remove(start, end - start);
        }

        public void SetSelectionText(int startLine, int startOffset, int endLine, int endOffset)
        {
            if (SelectItem == null)
            {
                return;
            }
            SelectionStart = IndexOf(SelectItem.TextContent, startLine, startOffset);
            SelectionLength = IndexOf(SelectItem.TextContent, endLine, endOffset) - SelectionStart;
        }

        /// <summary>
        /// The caption items of the page. The current items are kept when they came from this
        /// page, unless reload is set.
        /// </summary>
        public List<FontCanvasItem> LoadHtmlDocument(string htmlPath, string id, IEnumerable<FontCanvasItem> current, bool reload)
        {
            var items = current?.Where(i => (string)i.Tag == id).ToList() ?? new List<FontCanvasItem>();
            if (items.Count > 0 && !reload)
            {
                return items;
            }
            if (!File.Exists(htmlPath))
            {
                m_logger?.Log(LogType.Warn, "caption page [" + htmlPath + "] not found");
                return new List<FontCanvasItem>();
            }
            items = new List<FontCanvasItem>();
            foreach (Match match in CaptionPage.Caption.Matches(File.ReadAllText(htmlPath)))
            {
                string text = WebUtility.HtmlDecode(CaptionPage.LineBreak.Replace(match.Groups[2].Value.Trim(), "\r\n"));
                var item = new FontCanvasItem { Tag = id, TextContent = text };
                string openTag = match.Groups[1].Value;
                Canvas.SetLeft(item, Style(openTag, "left"));
                Canvas.SetTop(item, Style(openTag, "top"));
                double width = Style(openTag, "width");
                double height = Style(openTag, "height");
                if (width > 0)
                {
                    item.Width = width;
                }
                if (height > 0)
                {
                    item.Height = height;
                }
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Writes the items' texts, in order, into the page's captions, and into its "_fullscreen"
        /// copy where there is one, which the export reads.
        /// </summary>
        public void SaveHtmlDocument(IEnumerable<FontCanvasItem> items, string htmlPath)
        {
            try
            {
                CaptionPage.Save(items.Select(i => i.TextContent).ToList(), htmlPath);
            }
            catch (Exception ex)
            {
                m_logger?.Log(LogType.Error, "save caption page [" + htmlPath + "] fail", ex);
            }
        }

        /// <summary>
        /// Character index of a line and column in the text.
        /// </summary>
        private static int IndexOf(string text, int line, int offset)
        {
            int index = 0;
            for (int i = 0; i < line; i++)
            {
                int next = text.IndexOf('\n', index);
                if (next < 0)
                {
                    break;
                }
                index = next + 1;
            }
            return Math.Min(text.Length, index + offset);
        }

        private static double Style(string tag, string property)
        {
            var match = Regex.Match(tag, property + "\\s*:\\s*([0-9.]+)px", RegexOptions.IgnoreCase);
            return match.Success ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }
    }

    /// <summary>
    /// The captions of a text effect's page, without WPF: each &lt;div class="caption"&gt; holds one
    /// caption, its lines split by &lt;br/&gt;.
    /// </summary>
    public static class CaptionPage
    {
        internal static readonly Regex Caption = new Regex("(<div[^>]*class=\"caption\"[^>]*>)(.*?)(</div>)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        internal static readonly Regex LineBreak = new Regex("<br\\s*/?>", RegexOptions.IgnoreCase);

        /// <summary>
        /// Writes the texts, in order, into the page's captions, and into its "_fullscreen" copy
        /// where there is one.
        /// </summary>
        public static void Save(IList<string> texts, string htmlPath)
        {
            string fullscreen = Path.Combine(Path.GetDirectoryName(htmlPath), Path.GetFileNameWithoutExtension(htmlPath) + "_fullscreen" + Path.GetExtension(htmlPath));
            foreach (string page in File.Exists(fullscreen) ? new[] { htmlPath, fullscreen } : new[] { htmlPath })
            {
                int index = 0;
                string html = Caption.Replace(File.ReadAllText(page), m =>
                {
                    if (index >= texts.Count)
                    {
                        return m.Value;
                    }
                    string lines = string.Join("<br/>", texts[index++].Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(WebUtility.HtmlEncode));
                    return m.Groups[1].Value + lines + m.Groups[3].Value;
                });
                File.WriteAllText(page, html);
            }
        }
    }
}
