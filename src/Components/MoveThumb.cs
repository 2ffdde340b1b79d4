using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WinSnapper.Components
{
    /// <summary>
    /// Lies under a component's content in DesignerItemTemplate. Dragging it moves the component, its
    /// DataContext, on its canvas.
    /// </summary>
    public class MoveThumb : Thumb
    {
        public MoveThumb()
        {
            DragDelta += MoveThumb_DragDelta;
        }

        private void MoveThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (DataContext is not Control item)
            {
                return;
            }

            // The drag is measured along the component's own axes, so a rotated component turns
            // it back onto the canvas.
            Vector change = item.RenderTransform.Value.Transform(new Vector(e.HorizontalChange, e.VerticalChange));
            Canvas.SetLeft(item, Canvas.GetLeft(item) + change.X);
            Canvas.SetTop(item, Canvas.GetTop(item) + change.Y);
        }
    }
}
