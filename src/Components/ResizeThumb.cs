using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WinSnapper.Components
{
    /// <summary>
    /// One handle of the resize decorator in DesignerItemTemplate. Its alignment tells the edge or
    /// corner where it sits, and dragging it resizes the component, its DataContext, from there,
    /// never below MinWidth and MinHeight. Top and left handles move the component too, so the
    /// opposite edge stays put.
    /// </summary>
    public class ResizeThumb : Thumb
    {
        public ResizeThumb()
        {
            DragDelta += ResizeThumb_DragDelta;
        }

        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (DataContext is not Control item)
            {
                return;
            }

            switch (VerticalAlignment)
            {
                case VerticalAlignment.Bottom:
                    item.Height = Math.Max(item.MinHeight, item.ActualHeight + e.VerticalChange);
                    break;
                case VerticalAlignment.Top:
                    var top = Math.Min(e.VerticalChange, item.ActualHeight - item.MinHeight);
                    Canvas.SetTop(item, Canvas.GetTop(item) + top);
                    item.Height = item.ActualHeight - top;
                    break;
            }

            switch (HorizontalAlignment)
            {
                case HorizontalAlignment.Right:
                    item.Width = Math.Max(item.MinWidth, item.ActualWidth + e.HorizontalChange);
                    break;
                case HorizontalAlignment.Left:
                    var left = Math.Min(e.HorizontalChange, item.ActualWidth - item.MinWidth);
                    Canvas.SetLeft(item, Canvas.GetLeft(item) + left);
                    item.Width = item.ActualWidth - left;
                    break;
            }
        }
    }
}
