/*
 * Shows one clip as a drop target with hover-dependent overlays. A ClipViewModel dropped onto the
 * control is checked against the control's own DataContext. The result goes to the dragged model's
 * DropCompleted callback, which receives the target, the dragged clip and a success flag. The
 * progress bar hides at its ends. When the bar first appears, it scrolls the ScrollViewer that
 * DpHelper captured, so that attached property must already be set on a scroll viewer.
 */
using MovieMaker.Models.JsonModels;
using MovieMaker.TemplateModule.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MovieMaker.TemplateModule
{
    public partial class ClipDisplayView : UserControl
    {
        public ClipDisplayView()
        {
            InitializeComponent();
            this.Drop += ClipDisplayView_Drop;
        }

        private void ClipDisplayView_Drop(object sender, DragEventArgs e)
        {
            bool isDropSuccess = true;

            // Each guard below marks the event handled and returns without calling DropCompleted.
            // A refused, empty, wrongly typed or self drop is therefore never reported.
            if (!this.AllowDrop)
            {
                e.Handled = true;
                return;
            }

            if (this.DataContext == null)
            {
                e.Handled = true;
                return;
            }

            object dropData = e.Data.GetData(typeof(ClipViewModel));
            if (dropData == null)
            {
                e.Handled = true;
                return;
            }

            var draggedCvm = dropData as ClipViewModel;
            var selectedCvm = this.DataContext as ClipViewModel;
            if (draggedCvm == null || selectedCvm == null)
            {
                e.Handled = true;
                return;
            }

            // Reference equality: dropping a clip on itself does nothing.
            if (draggedCvm == selectedCvm)
            {
                e.Handled = true;
                return;
            }

            //增加拖拽时的时长校验
             int selectedCLen = int.Parse(selectedCvm.TpContentInfo.Out) - int.Parse(selectedCvm.TpContentInfo.In) + 1;
             int draggedCLen = int.Parse(draggedCvm.TpContentInfo.Out) - int.Parse(draggedCvm.TpContentInfo.In) + 1;
             // Lengths count frames inclusively, so In 10 and Out 59 give 50. maxLen is the longer
             // of the two ranges, and each clip's FpsLength must be at least maxLen so that either
             // clip could take the other's range.
             int maxLen = selectedCLen > draggedCLen ? selectedCLen : draggedCLen;

             // A failed check does not return early: DropCompleted is still called, with
             // isDropSuccess false.
             if (selectedCvm.ContentInfo.RawModel.FpsLength < maxLen)
             {
                 e.Handled = true;
                 isDropSuccess = false;
             }

             if (draggedCvm.ContentInfo.RawModel.FpsLength < maxLen)
             {
                 e.Handled = true;
                 isDropSuccess = false;
             }

            draggedCvm.DropCompleted?.Invoke(selectedCvm, draggedCvm, isDropSuccess);
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover events that arrive before the control has loaded are ignored.
            if (!this.IsLoaded)
            {
                return;
            }
            // Entering shows optDock and gridTool and hides optDockTime; leaving reverses this.
            SetDockPnlVisi(Visibility.Visible);
            SetDockTimeVisi(Visibility.Collapsed);
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            SetDockPnlVisi(Visibility.Collapsed);
            SetDockTimeVisi(Visibility.Visible);
        }

        private void SetDockTimeVisi(Visibility visible)
        {
            // Assigns only when the value actually differs.
            if (optDockTime.Visibility != visible)
            {
                optDockTime.Visibility = visible;
            }
        }

        private void SetDockPnlVisi(Visibility visible)
        {
            if (optDock.Visibility != visible)
            {
                optDock.Visibility = visible;
            }

            if (gridTool.Visibility != visible)
            {
                gridTool.Visibility = visible;
            }
        }

        private void proBar_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            ScrollViewer target = DpHelper.ScrollViewer;
            // At or past either end of the range the bar collapses; anywhere strictly between, it
            // is shown.
            if (e.NewValue >= proBar.Maximum || e.NewValue <= proBar.Minimum)
            {
                if (proBar.Visibility != Visibility.Collapsed)
                {
                    proBar.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Scrolling happens only on the hidden-to-visible change, not on every progress
                // step.
                if (proBar.Visibility != Visibility.Visible)
                {
                    proBar.Visibility = Visibility.Visible;

                    // 获取当前元素在目标元素中的偏移量
                    var offset = DpHelper.ScrollViewer.VerticalOffset;
                    Point p = new System.Windows.Point(0, offset);
                    // Maps the point (0, current offset) from this control's coordinates into the
                    // scroll viewer's coordinates, so it can be compared with the visible window.
                    GeneralTransform selfRelToParentRel = this.TransformToVisual(target);
                    var boundingBox = selfRelToParentRel.Transform(p);

                    // With VerticalOffset 100 and ViewportHeight 400, a mapped Y of 600 is below
                    // 500 and one of 50 is above 100. Either case scrolls to Y; anything between
                    // leaves the view unchanged.
                    if (boundingBox.Y > target.VerticalOffset + target.ViewportHeight)
                    {
                        target.ScrollToVerticalOffset(boundingBox.Y);
                    }
                    else if (boundingBox.Y < target.VerticalOffset)
                    {
                        target.ScrollToVerticalOffset(boundingBox.Y);
                    }
                }
            }
        }
    }
}
