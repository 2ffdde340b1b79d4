using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WinSnapper.Components
{
    /// <summary>
    /// A text mark without handles. An empty text shows the program's name as the main window's
    /// title spells it. Width and Height are the size of the shown text.
    /// </summary>
    public class WatermarkComponent : BaseComponent
    {
        public override Canvas InnerCanvas { get; set; }

        public WatermarkComponent(Canvas canvas, string text)
            : base(canvas, 0, 0, false)
        {
            var textBlock = new TextBlock
            {
                Text = string.IsNullOrEmpty(text) ? App.MainWin.Title : text,
                Foreground = Brushes.Gray,
                Background = Brushes.Transparent
            };
            textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            Width = textBlock.DesiredSize.Width;
            Height = textBlock.DesiredSize.Height;
            SetWidth(Width);
            SetHeight(Height);

            var innerCanvas = new Canvas();
            InnerCanvas = innerCanvas;

            innerCanvas.Children.Add(textBlock);
            _contentControl.Content = innerCanvas;
        }
    }
}
