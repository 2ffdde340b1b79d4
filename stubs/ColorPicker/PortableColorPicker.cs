// Stand-in for the ColorPicker package's PortableColorPicker, which NuGet does not serve. It holds
// only what MainWindow uses: a swatch of SelectedColor that, clicked, lets the user choose another
// colour in the system colour dialog, and a ColorChanged event raised whenever SelectedColor changes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ColorPicker
{
    public class PortableColorPicker : ContentControl
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color), typeof(PortableColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, OnSelectedColorChanged));

        public static readonly RoutedEvent ColorChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ColorChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PortableColorPicker));

        private readonly Border _swatch = new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1)
        };

        public PortableColorPicker()
        {
            _swatch.Background = new SolidColorBrush(SelectedColor);
            Content = _swatch;
            Cursor = Cursors.Hand;
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        /// <summary>
        /// Raised for every change of SelectedColor, whether the user or code made it.
        /// </summary>
        public event RoutedEventHandler ColorChanged
        {
            add => AddHandler(ColorChangedEvent, value);
            remove => RemoveHandler(ColorChangedEvent, value);
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (PortableColorPicker)d;
            picker._swatch.Background = new SolidColorBrush(picker.SelectedColor);
            picker.RaiseEvent(new RoutedEventArgs(ColorChangedEvent, picker));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            var color = SelectedColor;
            using var dialog = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B),
                FullOpen = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SelectedColor = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
            }
        }
    }
}
