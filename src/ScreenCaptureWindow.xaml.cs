/*
 * Shows a frozen capture of one screen, or of a given rectangle, and lets the user drag a
 * rectangle to copy that part to the clipboard. On Loaded, LoadScreen captures the region and
 * shows it twice: MainScreen is the full image, and ClippedScreen is clipped to the current
 * selection. Mouse down starts a drag and mouse move updates the clip. Mouse up scales the
 * selection from window units to bitmap pixels, copies the crop, reloads and shows the main
 * window, and closes every capture window. Enter closes them without copying.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinSnapper.Helpers;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace WinSnapper;

/// <summary>
/// Interaction logic for ScreenCaptureWindow.xaml
/// </summary>
public partial class ScreenCaptureWindow : IDisposable
{
    /// <summary>
    /// Both points are in window coordinates, and each is shifted by (-5,-5) exactly as the move
    /// position is.
    /// </summary>
    private Point startPoint, endPoint;
    private readonly System.Windows.Forms.Screen _screen;
    /// <summary>
    /// _scale is the factor from DisplayScalingHelper, and _scaleDiff = (scale-1)/scale.
    /// Subtracting width*_scaleDiff therefore leaves width/scale: at scale 1.5, _scaleDiff is 1/3
    /// and 1920 becomes 1280.
    /// </summary>
    private float _scale, _scaleDiff;
    private readonly Rectangle _screenBounds;
    /// <summary>
    /// Set on mouse down, and cleared on mouse up or when a move finds the left button already
    /// released.
    /// </summary>
    private bool dragging;

    public ScreenCaptureWindow(System.Windows.Forms.Screen screen)
    {
        this._screen = screen;
        InitializeComponent();
    }

    public ScreenCaptureWindow(Rectangle bounds)
    {
        this._screenBounds = bounds;
        InitializeComponent();
    }

    private void LoadScreen()
    {
        // The screen constructor leaves _screenBounds at its default, and the rectangle
        // constructor leaves _screen null, so whichever was supplied is used.
        System.Drawing.Rectangle screenBounds = _screen?.Bounds ?? _screenBounds;

        var width = (float)screenBounds.Width;
        var height = (float)screenBounds.Height;

        // The bitmap is sized in screen pixels and disposed at the end of this method.
        // BitmapToImageSource has already copied its pixels by then.
        using var bmp = new Bitmap((int)width, (int)height);
        using var g = Graphics.FromImage(bmp);

        g.CopyFromScreen(screenBounds.Location, System.Drawing.Point.Empty, screenBounds.Size);

        MainCanvas.Width = width;
        MainCanvas.Height = height;
        MainScreen.Source = BitmapToImageSource(bmp);
        ClippedScreen.Source = MainScreen.Source;
        // An empty geometry hides ClippedScreen until a selection is dragged.
        ClippedScreen.Clip = new RectangleGeometry();
        Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));

        // LoadScreen runs from Loaded, so this window already has a handle for the scale lookup.
        _scale = DisplayScalingHelper.GetCurrentDisplayScale(new WindowInteropHelper(this).Handle);
        _scaleDiff = (_scale - 1) / _scale;

        width -= width * _scaleDiff;
        height -= height * _scaleDiff;

        MainScreen.Width = width;
        MainScreen.Height = height;
        ClippedScreen.Width = width;
        ClippedScreen.Height = height;
    }

    private void LoadSelected()
    {
        double width = SystemParameters.VirtualScreenWidth;
        double height = SystemParameters.VirtualScreenHeight;

        using var bmp = new Bitmap((int)width, (int)height);
        using var g = Graphics.FromImage(bmp);
        // Copies from the desktop origin a region sized by SystemParameters.VirtualScreenWidth and
        // VirtualScreenHeight.
        g.CopyFromScreen(0, 0, 0, 0, new System.Drawing.Size((int)width, (int)height));

        MainScreen.Source = BitmapToImageSource(bmp);
    }

    /// <summary>
    /// Encodes the bitmap as BMP into memory and decodes it into a BitmapImage. Position must be
    /// reset to 0 so that the decoder reads from the start. OnLoad reads everything during EndInit,
    /// so the stream can be disposed when the method returns.
    /// </summary>
    BitmapImage BitmapToImageSource(Bitmap bitmap)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
            memory.Position = 0;

            var bitmapimage = new BitmapImage();
            bitmapimage.BeginInit();
            bitmapimage.StreamSource = memory;
            bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapimage.EndInit();
            return bitmapimage;
        }
    }

    private void MainCanvas_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        startPoint = e.GetPosition(this);
        MainCanvas.PointToScreen(e.GetPosition(this));
        startPoint.Offset(-5, -5);
        dragging = true;
    }

    private void MainCanvas_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!dragging) return;
        dragging = false;
        endPoint = e.GetPosition(this);
        endPoint.Offset(-5, -5);

        // The -5 shift can push a point near the top-left edge below 0, and a crop must not start
        // there. Rect(startPoint, endPoint) orders the corners itself, so a drag in any direction
        // works.
        if (startPoint.X < 0) startPoint.X = 0;
        if (startPoint.Y < 0) startPoint.Y = 0;
        if (endPoint.X < 0) endPoint.X = 0;
        if (endPoint.Y < 0) endPoint.Y = 0;

        ClippedScreen.Clip = new RectangleGeometry(new Rect(startPoint, endPoint));
        Geometry geometry = ClippedScreen.Clip;

        // A click without a drag gives a selection with no width or height, which is ignored too.
        if (geometry == null || geometry.Bounds == Rect.Empty || geometry.Bounds.Width == 0 || geometry.Bounds.Height == 0)
        {
            return;
        }

        try
        {
            // Converts the window-unit selection to bitmap pixels; at scale 1.5, a 100x40 box at
            // (20,10) becomes 150x60 at (30,15), and the int casts truncate.
            var width = geometry.Bounds.Width * _scale;
            var height = geometry.Bounds.Height * _scale;
            var x = geometry.Bounds.X * _scale;
            var y = geometry.Bounds.Y * _scale;
            // Any exception from the crop or from the clipboard falls into the catch below.
            Clipboard.SetImage(new CroppedBitmap((BitmapSource)MainScreen.Source, new Int32Rect((int)x, (int)y, (int)width, (int)height)));
        }
        catch (Exception)
        {
            // If copying fails, the window stops being topmost so the message shows above it, and
            // the reload and close below still run.
            Topmost = false;
            MessageBox.Show("The selection could not be copied to the clipboard", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Runs after either a copy or a failure: the main window is refreshed and shown before
        // every capture window closes.
        App.MainWin.ForceReload();
        App.MainWin.Show();
        CloseAndInitNew();
    }

    private void MainCanvas_OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // A release outside the window can be missed by the up handler, so the selection is
        // cleared and the drag ends here instead.
        if (Mouse.LeftButton == MouseButtonState.Released)
        {
            ClippedScreen.Clip = new RectangleGeometry();
            dragging = false;
        }
        if (!dragging) return;
        Point pos = e.GetPosition(this);

        //Offset the point by to accommodate for the mouse down started location
        pos.Offset(-5, -5);


        ClippedScreen.Clip = new RectangleGeometry(new Rect(startPoint, pos));
    }

    private void ScreenCaptureWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadScreen();
    }

    private void ScreenCaptureWindow_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Every key is marked handled, but only Enter acts, and it closes the capture windows
        // without copying anything.
        e.Handled = true;
        if (e.Key == Key.Enter)
        {
            CloseAndInitNew();
        }
    }

    private void ScreenCaptureWindow_OnActivated(object sender, EventArgs e)
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Closes every capture window through App, this one included.
    /// </summary>
    private void CloseAndInitNew()
    {
        App.CloseAllScreenCaptureWindows();
    }
}
