/*
 * Hosts arbitrary UI elements on a clipped canvas, optionally over a scaled background picture,
 * and tracks one selected element. A preview mouse press is walked up the visual tree to the
 * direct child that contains it, and that child becomes SelectedItem. The setter moves the blue
 * border highlight and raises SelectionChanged. SetBounds fixes the size that UpdateItemLayOut
 * uses to pull children back inside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MovieMaker.Controls
{
    /// <summary>
    /// Canvas that shows items (captions) over a background image and selects the item the user
    /// clicks.
    /// </summary>
    public class DiagramCanvas : Canvas
    {
        private object m_selectedItem;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>
        /// Setting it highlights the item and raises SelectionChanged.
        /// </summary>
        public object SelectedItem
        {
            get { return m_selectedItem; }
            set
            {
                // Only Control items can show the highlight; other elements are selected without a
                // border change. The event is raised on every assignment, including null or the
                // item already selected.
                if (m_selectedItem is Control oldItem)
                {
                    oldItem.BorderBrush = Brushes.Transparent;
                }
                m_selectedItem = value;
                if (m_selectedItem is Control newItem)
                {
                    newItem.BorderBrush = Brushes.DodgerBlue;
                }
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(value));
            }
        }

        public DiagramCanvas()
        {
            // A transparent background, rather than a null one, makes empty areas hit-testable, so
            // clicks there still reach this canvas.
            Background = Brushes.Transparent;
            ClipToBounds = true;
        }

        public void SetBackgroundImg(string path)
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole picture during EndInit, so the file is not kept open
            // afterwards. The path must be absolute, or the Uri constructor throws.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            Background = new ImageBrush(image) { Stretch = Stretch.Uniform };
        }

        /// <summary>
        /// Adds the items that are not on the canvas yet.
        /// </summary>
        public void AddRange(IEnumerable<UIElement> items)
        {
            if (items == null)
            {
                return;
            }
            // ToList runs the filter over every item before the first one is added, so Children is
            // not changed while it is being read.
            foreach (var item in items.Where(i => !Children.Contains(i)).ToList())
            {
                Children.Add(item);
            }
        }

        /// <summary>
        /// Keeps every item inside the canvas bounds.
        /// </summary>
        public void UpdateItemLayOut()
        {
            foreach (FrameworkElement item in Children.OfType<FrameworkElement>())
            {
                // An unset position (NaN) is treated as 0 and written back, so every child ends up
                // with explicit coordinates.
                double left = double.IsNaN(GetLeft(item)) ? 0 : GetLeft(item);
                double top = double.IsNaN(GetTop(item)) ? 0 : GetTop(item);
                if (!double.IsNaN(Width) && !double.IsNaN(item.Width))
                {
                    // Example: on a canvas 800 wide, an item 200 wide at 700 moves to min(700,
                    // 600) = 600, and an item wider than the canvas goes to 0. Auto-sized items
                    // (NaN Width) are not clamped.
                    left = Math.Max(0, Math.Min(left, Width - item.Width));
                }
                if (!double.IsNaN(Height) && !double.IsNaN(item.Height))
                {
                    top = Math.Max(0, Math.Min(top, Height - item.Height));
                }
                SetLeft(item, left);
                SetTop(item, top);
            }
            UpdateLayout();
        }

        public void SetBounds(double width, double height)
        {
            Width = width;
            Height = height;
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            var source = e.OriginalSource as DependencyObject;
            // Climbs from the clicked element to the canvas child that contains it. A click on
            // empty canvas climbs past the root to null, which leaves the selection as it is.
            while (source != null && !(source is UIElement element && Children.Contains(element)))
            {
                source = VisualTreeHelper.GetParent(source);
            }
            if (source != null && source != m_selectedItem)
            {
                SelectedItem = source;
            }
        }
    }
}
