/*
 * Draws a blurred region over an image component. The region's content control holds a clipped
 * canvas with a blurred copy of the whole image, and each layout pass offsets that copy by the
 * region's position, so the region shows the part of the image beneath it. The copy shares the
 * image's scale transform. An Invert menu item moves the blur radius between the region and the
 * image through UpdateBlur and the image's Blur value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WinSnapper.Helpers;

namespace WinSnapper.Components
{
    public class ConcealComponent : BaseComponent
    {
        /// <summary>
        /// The blurred copy built in InitBlurredCopy is painted from the image component's bitmap,
        /// not from this field.
        /// </summary>
        private readonly BitmapSource _bitmapSource;
        private readonly ImageComponent _imageComponent;

        public BitmapSource BitmapSource => _bitmapSource;
        public ImageComponent ImageComponent => _imageComponent;

        /// <summary>
        /// The fields are set before InitBlurredCopy because it reads the image component's bitmap,
        /// size, scale transform and padding.
        /// </summary>
        public ConcealComponent(Canvas canvas, BitmapSource bitmapSource, ImageComponent imageComponent, int width, int height,
            bool showHandles = true) : base(canvas, width, height, showHandles)
        {
            _imageComponent = imageComponent;
            _bitmapSource = bitmapSource;
            InitBlurredCopy();
        }

        /// <summary>
        /// Factory taking the same arguments as the constructor.
        /// </summary>
        public static ConcealComponent New(Canvas canvas, BitmapSource source, ImageComponent imageComponent, int width,
            int height, bool showHandles = true)
        {
            return new ConcealComponent(canvas, source, imageComponent, width, height, showHandles);
        }

        private Int32Rect GetPositionRectangle()
        {
            var x = (int)(Canvas.GetLeft(_contentControl) - (_imageComponent.HorizontalPadding / 2d));
            var y = (int)(Canvas.GetTop(_contentControl) - (_imageComponent.VerticalPadding / 2d));
            if (x < 0)
            {
                x = 0;
            }

            if (y < 0)
            {
                y = 0;
            }
            
            return new Int32Rect(x, y, (int)Width + 1, (int)Height + 1);
        }

        private void InitBlurredCopy()
        {
            // Clipping to bounds turns the region into a window onto the much larger blurred copy;
            // with hit testing off, the canvas takes no clicks.
            _innerCanvas = new Canvas()
            {
                ClipToBounds = true,
                IsHitTestVisible = false
            };

            // The copy is the image's full bitmap at the image component's size, drawn from its
            // top-left without stretching and blurred with a Gaussian radius of 15.
            var border = new Border()
            {
                Background = new ImageBrush(_imageComponent.BitmapSource)
                {
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top
                },
                Effect = new BlurEffect
                {
                    Radius = 15d,
                    KernelType = KernelType.Gaussian
                },
                Width = _imageComponent.Width,
                Height = _imageComponent.Height,
                IsHitTestVisible = false
            };

            _innerCanvas.Children.Add(border);
            // This uses the same scale transform object and top-left origin as the image's outer
            // border, so the copy grows and shrinks in step with the image.
            border.RenderTransformOrigin = new Point(0d, 0d);
            border.RenderTransform = _imageComponent.GetScaleTransform();
            _contentControl.Content = _innerCanvas;

            // Runs on every layout pass, so moving or resizing the region keeps the copy aligned.
            // Example: region left 150 and HorizontalPadding 20 give x = 130, so the copy sits at
            // -130 and its column 130 meets the region's left edge.
            _contentControl.LayoutUpdated += ((sender, args) =>
            {
                var x = Canvas.GetLeft(_contentControl) - (_imageComponent.HorizontalPadding);
                var y = Canvas.GetTop(_contentControl) - (_imageComponent.VerticalPadding);
                Canvas.SetLeft(border, -x);
                Canvas.SetTop(border, -y);
            });
            
            // Both inserts go to index 0, so the menu shows Invert first, then this separator,
            // then the items that were already there.
            _contentControl.ContextMenu.Items.Insert(0, new Separator());
            _contentControl.ContextMenu.Items.Insert(0, new MenuItem
            {
                Header = "Invert",
                Command = new RelayCommand(o =>
                {
                    // When not inverted, the region's radius (15 unless changed) moves to the
                    // image and the region drops to 0, so everything except the region is blurred.
                    // When inverted, the radius comes back from the image's Blur and the image's
                    // blur is cleared.
                    if (!_inverted)
                    {
                        _imageComponent.UpdateBlur((border.Effect as BlurEffect).Radius);
                        (border.Effect as BlurEffect).Radius = 0;
                    }
                    else
                    {
                        (border.Effect as BlurEffect).Radius = _imageComponent.Blur;
                        _imageComponent.UpdateBlur(0);
                    }

                    _inverted = !_inverted;
                })
            });
        }

        /// <summary>
        /// Backed by the clipped canvas built in InitBlurredCopy.
        /// </summary>
        public override Canvas InnerCanvas
        {
            get => _innerCanvas;
            set => _innerCanvas = value;
        }
        private Canvas _innerCanvas;
        /// <summary>
        /// False until Invert is first chosen; each choice flips it.
        /// </summary>
        private bool _inverted;

        private void Init()
        {
            var rect = new Rectangle
            {
                Fill = new ImageBrush(new CroppedBitmap(_bitmapSource, GetPositionRectangle())),
                Opacity = 1d,
                IsHitTestVisible = false,
                Effect = new BlurEffect
                {
                    Radius = 10d,
                    KernelType = KernelType.Gaussian
                },
                Width = Width,
                Height = Height
            };

            _contentControl.RenderTransform = _imageComponent.GetScaleTransform();
            _contentControl.MaxWidth = _imageComponent.Width / 2d;
            _contentControl.MaxHeight = _imageComponent.Height / 2d;

            _contentControl.LayoutUpdated += ((sender, args) =>
            {
                Width = _contentControl.ActualWidth;
                Height = _contentControl.ActualHeight;

                var xBoundsMin = 0; // topleft
                var yBoundsMin = 0; // topleft
                var xBoundsMax = _imageComponent.Width - Width - (_imageComponent.HorizontalPadding / 2d); // topleft
                var yBoundsMax = _imageComponent.Height - Height - (_imageComponent.VerticalPadding / 2d); // topleft

                if (Canvas.GetLeft(_contentControl) < xBoundsMin) Canvas.SetLeft(_contentControl, xBoundsMin);
                if (Canvas.GetTop(_contentControl) < yBoundsMin) Canvas.SetTop(_contentControl, yBoundsMin);
                if (Canvas.GetLeft(_contentControl) > xBoundsMax) Canvas.SetLeft(_contentControl, xBoundsMax);
                if (Canvas.GetTop(_contentControl) > yBoundsMax) Canvas.SetTop(_contentControl, yBoundsMax);

                rect.Width = Width;
                rect.Height = Height;
                rect.UpdateLayout();

                var okBounds = GetPositionRectangle();

                try
                {
                    rect.Fill = new ImageBrush(new CroppedBitmap(_bitmapSource, okBounds));
                }
                catch
                {
                }


                _imageComponent.RenderedElement.UpdateLayout();
            });

            _contentControl.Content = rect;
        }

        /// <summary>
        /// UpdateLayout forces a layout pass, whose LayoutUpdated handler moves the blurred copy to
        /// match the new position.
        /// </summary>
        public void UpdatePosition(double x, double y)
        {
            Canvas.SetLeft(_contentControl, x);
            Canvas.SetTop(_contentControl, y);
            _contentControl.UpdateLayout();
        }
    }
}
