/*
 * Adorner that paints a snapshot of the adorned element at the current mouse position, as drag
 * feedback. When the system highlight brush resource is found, the snapshot is drawn over it. Hit
 * testing is off, so the adorner never intercepts the drop on the element beneath it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MovieMaker.TemplateModule
{
    /// <summary>
    /// 轨道间拖拽时的高亮框Adorner
    /// </summary>
    public class DragDropAdorner : Adorner
    {
        //所要绘制的元素
        private FrameworkElement mDraggedElement;
        //构造函数
        public DragDropAdorner(UIElement parent)
         : base(parent)
        {
            //设置为不可点击
            this.IsHitTestVisible = false;
            //把参数转换为FrameworkElement类型保存
            mDraggedElement = parent as FrameworkElement;
        }

        //重写OnRender方法,完成绘制过程
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (mDraggedElement != null)
            {
                //获取鼠标位置
                Win32.POINT ptPos = default(Win32.POINT);
                // The cursor position is in screen coordinates, and PointFromScreen converts it
                // into this adorner's space. If the call fails, nothing is drawn for this render.
                if (Win32.GetCursorPos(ref ptPos))
                {
                    Point pos = this.PointFromScreen(new Point(ptPos.X, ptPos.Y));

                    //拖拽元素位置……鼠标位置减去元素大小
                    Rect adornedElementRect = new Rect(pos.X , pos.Y,
                    mDraggedElement.ActualWidth, mDraggedElement.ActualHeight);
                    // The rectangle's top-left corner is the cursor itself, and its size is the
                    // element's ActualWidth and ActualHeight; full opacity is pushed and popped
                    // around both draws.
                    drawingContext.PushOpacity(1d);
                    //选中项颜色填充
                    Brush brush = mDraggedElement.TryFindResource(SystemColors.HighlightBrushKey) as Brush;
                    if (brush != null)
                    {
                        // Zero-width pens mean neither rectangle gets a visible outline.
                        drawingContext.DrawRectangle(brush, new Pen(Brushes.Red, 0), adornedElementRect);
                    }
                    //绘制VisualBrush画布
                    drawingContext.DrawRectangle(new VisualBrush(mDraggedElement), new Pen(Brushes.Transparent, 0),adornedElementRect);
                    drawingContext.Pop();//与 PushOpactiy对应
                }
            }
        }
    }
}
