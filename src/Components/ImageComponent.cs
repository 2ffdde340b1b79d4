/*
 * Shows a bitmap as a framed picture. An outer border, filled with the bitmap's most common
 * colour, carries a drop shadow and a scale transform, and it wraps an inner border painted with
 * the bitmap and a blur effect. Padding is set as the inner border's margin, so the outer colour
 * shows around the picture. A layout handler turns control resizes made over a ResizeThumb into
 * scale changes. ResetImage swaps the bitmap and keeps radius, opacity, padding, shadow and blur.
 * Conceal regions read the padding, the scale transform and Blur from here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using WinSnapper.Helpers;

namespace WinSnapper.Components
{
    public class ImageComponent : BaseComponent
    {
        private readonly Canvas _canvas;
        private Canvas _innerCanvas;

        private Border _borderImageOuter;
        private Border _borderImage;

        /// <summary>
        /// Bitmap size from the last Init; the padding and the resize handler are computed on top
        /// of it.
        /// </summary>
        private double _originalWidth;
        private double _originalHeight;
        private double _fitImageWidth;
        private double _fitImageHeight;

        public BitmapSource BitmapSource { get; set; }

        public override Canvas InnerCanvas
        {
            get => _innerCanvas;
            set => _innerCanvas = value;
        }

        public ImageComponent(
            Canvas canvas,
            BitmapSource bitmapSource,
            bool showHandles = true)
            : base(canvas, bitmapSource.Width, bitmapSource.Height, showHandles)
        {
            _canvas = canvas;
            BitmapSource = bitmapSource;

            Init();
        }

        /// <summary>
        /// Laid-out size of the outer border, with padding but before scaling; 0 while no outer
        /// border exists.
        /// </summary>
        public double Width => _borderImageOuter?.ActualWidth ?? 0d;
        public double Height => _borderImageOuter?.ActualHeight ?? 0d;
        public double Radius { get; private set; }
        public double HorizontalPadding { get; private set; }
        public double VerticalPadding { get; private set; }
        public double Opacity { get; private set; }
        public double Shadow { get; private set; }
        public double ShadowOpacity { get; private set; }
        public double Blur { get; private set; }
        public UIElement RenderedElement => _contentControl;

        private void Init()
        {
            // A reset keeps the inner canvas with its children, and the scale transform that
            // conceal regions share, and attaches the layout handler and tool menus only once.
            var firstInit = _innerCanvas is null;
            Opacity = 1d;

            var canvasWidth = _canvas.ActualWidth;
            var canvasHeight = _canvas.ActualHeight;
            var width = BitmapSource.Width;
            var height = BitmapSource.Height;
            _originalWidth = width;
            _originalHeight = height;
            var edgeColor = GetEdgeColor();

            // The carried-over transform keeps its current ScaleX and ScaleY, so a reset does not
            // undo a resize.
            _borderImageOuter = new Border
            {
                Width = width,
                Height = height,
                BorderBrush = new SolidColorBrush(edgeColor),
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0, 0),
                RenderTransform = _borderImageOuter?.RenderTransform ?? new ScaleTransform(1, 1)
            };
            // The same brush fills the background, so the padding area around the picture shows
            // that colour.
            _borderImageOuter.Background = _borderImageOuter.BorderBrush;

            // Stays invisible until UpdateShadow sets its opacity and blur.
            var dropShadowEffect = new DropShadowEffect
            {
                Opacity = 0d,
                BlurRadius = 0d
            };

            _borderImageOuter.Effect = dropShadowEffect;

            _borderImage = new Border
            {
                ClipToBounds = true,
                Effect = new BlurEffect
                {
                    KernelType = KernelType.Gaussian,
                    Radius = 0d
                }
            };
            _borderImage.Background = new ImageBrush(BitmapSource);
            _borderImage.UseLayoutRounding = true;
            _borderImage.SnapsToDevicePixels = true;
            _borderImage.CornerRadius = new CornerRadius();
            _borderImageOuter.CornerRadius = new CornerRadius();

            // This also sets Radius back to 0.
            UpdateRadius(0);
            _borderImageOuter.Opacity = 1d;
            _borderImage.BorderBrush = _borderImageOuter.BorderBrush;
            _borderImageOuter.Child = _borderImage;

            _borderImage.UpdateLayout();
            _borderImageOuter.UpdateLayout();

            _innerCanvas ??= new Canvas();

            // First, so the children drawn on the image stay above it.
            _innerCanvas.Children.Insert(0, _borderImageOuter);
            _contentControl.Content = _innerCanvas;

            _innerCanvas.UpdateLayout();

            _contentControl.Width = width;
            _contentControl.Height = height;
            _contentControl.UpdateLayout();

            UpdatePositionToCenter();

            if (!firstInit)
                return;

            _contentControl.LayoutUpdated += ((sender, args) =>
            {
                // Scaling happens only while the pointer is directly over a ResizeThumb; other
                // layout passes leave the scale alone. Example: a 400-wide bitmap with
                // HorizontalPadding 50 gives a 500-wide border; a control resized to 400 gives
                // (500 - 400) / 500 = 0.2, so ScaleX becomes 0.8 and 500 × 0.8 = 400 fills it.
                if (Mouse.DirectlyOver is ResizeThumb)
                {
                    var scaleTransform = _borderImageOuter.RenderTransform as ScaleTransform;
                    var borderImageOuterWidth = _originalWidth + (HorizontalPadding * 2);
                    var borderImageOuterHeight = _originalHeight + (VerticalPadding * 2);
                    var xPercDiff = (borderImageOuterWidth - _contentControl.ActualWidth) / borderImageOuterWidth;
                    var yPercDiff = (borderImageOuterHeight - _contentControl.ActualHeight) / borderImageOuterHeight;
                    scaleTransform.ScaleX = 1 - xPercDiff;
                    scaleTransform.ScaleY = 1 - yPercDiff;
                    _borderImageOuter.UpdateLayout();
                }
            });

            CommonHelpers.AddToolMenus(this, _contentControl, source: BitmapSource, _innerCanvas);
        }

        public void ResetImage(BitmapSource source)
        {
            BitmapSource = source;
            // Radius and Opacity are saved before Init because Init resets them to 0 and 1;
            // padding, shadow and blur keep their values through Init.
            var radius = Radius;
            var opacity = Opacity;
            // Init builds new borders and reads the edge colour again. The stored radius,
            // opacity, padding, shadow and blur are then applied to the new borders.
            _innerCanvas.Children.Remove(_borderImageOuter);
            // The old outer border was removed just above because Init inserts its new one at
            // index 0, and the old border would otherwise stay on the canvas.
            Init();
            UpdateRadius(radius);
            UpdateOpacity(opacity);
            UpdatePad(HorizontalPadding, VerticalPadding);
            UpdateShadow(ShadowOpacity, Shadow);
            UpdateBlur(Blur);
        }

        /// <summary>
        /// Returns the most frequent colour across every pixel, not only the border pixels. It
        /// treats each pixel as 4 bytes in blue, green, red, alpha order, so bytes 10, 20, 30, 255
        /// become opaque red 30, green 20, blue 10. A bitmap with no pixels leaves the dictionary
        /// empty, and First throws.
        /// </summary>
        private Color GetEdgeColor()
        {
            var img = BitmapSource;
            var stride = img.PixelWidth * 4;
            var pixelData = new byte[img.PixelHeight * stride];
            img.CopyPixels(pixelData, stride, 0);

            var pixelDictionary = new Dictionary<Color, int>();
            for (var i = 0; i < pixelData.Length; i += 4)
            {
                var red = pixelData[i + 2];
                var green = pixelData[i + 1];
                var blue = pixelData[i];

                var color = Color.FromArgb(pixelData[i + 3], red, green, blue);
                if (pixelDictionary.Keys.Contains(color))
                {
                    pixelDictionary[color]++;
                }
                else
                {
                    pixelDictionary.Add(color, 1);
                }
            }

            return pixelDictionary.OrderByDescending(x => x.Value).First().Key;
        }

        private void FitImage()
        {
            var borderImageOuterWidth = _borderImageOuter.ActualWidth;
            var borderImageOuterHeight = _borderImageOuter.ActualHeight;

            _fitImageWidth = BitmapSource.Width;
            _fitImageHeight = BitmapSource.Height;

            while (_fitImageWidth > borderImageOuterWidth || _fitImageHeight > borderImageOuterHeight)
            {
                _fitImageWidth = _fitImageWidth - (0.1 * _fitImageWidth);
                _fitImageHeight = _fitImageHeight - (0.1 * _fitImageHeight);
            }
        }

        /// <summary>
        /// Stores the values so ResetImage can reapply them, and sets them on the outer border's
        /// drop shadow.
        /// </summary>
        public void UpdateShadow(double opacity, double blur)
        {
            ShadowOpacity = opacity;
            Shadow = blur;
            var effect = (DropShadowEffect)_borderImageOuter.Effect;
            effect.Opacity = opacity;
            effect.BlurRadius = blur;
        }

        /// <summary>
        /// Using the same radius on both borders keeps the picture's corners inside the frame's
        /// corners.
        /// </summary>
        public void UpdateRadius(double uniformRadius)
        {
            Radius = uniformRadius;
            _borderImage.CornerRadius = new CornerRadius(uniformRadius);
            _borderImageOuter.CornerRadius = new CornerRadius(uniformRadius);
        }

        /// <summary>
        /// Example: a 400 by 300 bitmap with padding 10 and 20 gives an outer border of 420 by 340;
        /// at a scale of 0.5 the control becomes 210 by 170, which matches what is drawn.
        /// </summary>
        public void UpdatePad(double hPad, double vPad)
        {
            HorizontalPadding = hPad;
            VerticalPadding = vPad;

            _borderImage.Margin = new Thickness(hPad, vPad, hPad, vPad);
            _borderImageOuter.Width = _originalWidth + (hPad * 2);
            _borderImageOuter.Height = _originalHeight + (vPad * 2);
            _borderImageOuter.UpdateLayout();
            var scaleTransform = _borderImageOuter.RenderTransform as ScaleTransform;
            _contentControl.Height = _borderImageOuter.ActualHeight * scaleTransform.ScaleY;
            _contentControl.Width = _borderImageOuter.ActualWidth * scaleTransform.ScaleX;

            _contentControl.UpdateLayout();
        }

        /// <summary>
        /// Set on the outer border, so the frame, shadow and picture fade together.
        /// </summary>
        public void UpdateOpacity(double opacity)
        {
            Opacity = opacity;
            _borderImageOuter.Opacity = opacity;
        }

        public Point GetPosition()
        {
            return new Point(Canvas.GetLeft(_contentControl), Canvas.GetTop(_contentControl));
        }

        /// <summary>
        /// Conceal copies use this same object as their RenderTransform, so a resize scales them
        /// with the image.
        /// </summary>
        public ScaleTransform GetScaleTransform()
        {
            return _borderImageOuter.RenderTransform as ScaleTransform;
        }

        /// <summary>
        /// Blur is kept so that a conceal region's Invert can read the radius back.
        /// </summary>
        public void UpdateBlur(double radius)
        {
            (_borderImage.Effect as BlurEffect).Radius = radius;
            Blur = radius;
        }
    }
}
