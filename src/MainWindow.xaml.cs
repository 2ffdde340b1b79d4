/*
 * Runs the screenshot editor window. Images from the clipboard, open dialog or drag-and-drop
 * become ImageComponents on RenderCanvas, and the drawing tools add text, arrows, shapes, free
 * lines and numbered pills through a one-shot drag mode. Selecting a component copies its values
 * into the tool panels, and changes in those panels are pushed back to every selected component. A
 * Tag of "skip" marks the window of time when panel controls are being set from a component, so
 * those changes are not written straight back. Image settings are saved to the "default" preset.
 * Saving and copying render the grid to a bitmap trimmed to its non-empty pixels.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ColorPicker;
using Microsoft.Win32;
using Newtonsoft.Json;
using WinSnapper.Components;
using WinSnapper.Helpers;

using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using FileDialog = Microsoft.Win32.FileDialog;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace WinSnapper;

/// <summary>
///     Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Pack URI pattern for application resources; the placeholder takes a relative path such as
    /// "assets/thumbs/Breeze.png".
    /// </summary>
    private const string _imgPath = "pack://application:,,,/{0}";

    /// <summary>
    /// Sizes listed in ComboSizes in this order, looked up later by Name because the combo holds
    /// only the names. "Custom" must stay last: ResizeBackground writes the typed width and height
    /// into ImageSizes[^1]. Two entries share 1200x630 but differ by name, so Find still tells them
    /// apart.
    /// </summary>
    public List<OutputSize> ImageSizes = new()
    {
        new OutputSize(1080, 810, "4:3"),
        new OutputSize(1080, 720, "3:2"),
        new OutputSize(1600, 900, "16:9"),
        new OutputSize(810, 1080, "3:4"),
        new OutputSize(720, 1080, "2:3"),
        new OutputSize(500, 500, "1:1"),
        new OutputSize(1200, 630, "Facebook Cover"),
        new OutputSize(1200, 630, "Open Graph Image"),
        new OutputSize(1500, 500, "Twitter Cover"),
        new OutputSize(2560, 1440, "Youtube Channel Cover"),
        new OutputSize(1920, 1080, "Youtube Video"),
        new OutputSize(0, 0, "Custom")
    };

    /// <summary>
    /// Set by ForceReload and by the capture button. OnShowOperation clears it only once the
    /// clipboard holds an image, so a capture that arrives late is still picked up on a later
    /// activation.
    /// </summary>
    private bool forceLoadFromClipboard;

    /// <summary>
    /// Each name resolves to a thumbnail under assets/thumbs and a full image under assets.
    /// "NoBackground" must stay first: LoadBackgrounds never picks index 0 at random, and
    /// BgRadioOnChecked treats that name as a transparent background.
    /// </summary>
    private string[] _backgroundImages =
    {
        "NoBackground",
        "AbstractDiamonds",
        "BeautifulPixels",
        "Breeze",
        "ClassicBlur",
        "ClassicalLines",
        "CrazyTriangles",
        "EvergreenGreen",
        "FancyPantagons",
        "FancyWaves",
        "GradientClassic",
        "GradientSoothing",
        "IconicSunrays",
        "MagentaWaves",
        "MaroonMash",
        "PinkDiagonals",
        "PurpleMash",
        "RainbowCloud",
        "ShiningStar",
        "SilentNet",
        "SimplisticBlur",
        "Watercolor",

        "AbstractSlate",
        "BlackSand",
        "BlurLights",
        "Milkyway",
        "MotionStar1",
        "MotionStar2",
        "Stone",
        "Wood1",
        "Wood2"
    };

    /// <summary>
    /// Key is the fill (Background) and Value is the stroke (Foreground) of a swatch. A key with
    /// zero alpha, "#00ffffff", makes the swatch "transparent" and offers it to stroke-only shapes.
    /// Every other swatch is "opaque" and is offered to solid shapes.
    /// </summary>
    private List<KeyValuePair<string, string>> _colorStrokes = new()
    {
        new KeyValuePair<string, string>("#FF0000", "#FFFFFF"), // red
        new KeyValuePair<string, string>("#FFE400", "#FFFFFF"), // yellow
        new KeyValuePair<string, string>("#1e00ff", "#FFFFFF"), // blue
        new KeyValuePair<string, string>("#00FF1E", "#FFFFFF"), // green
        new KeyValuePair<string, string>("#d200ff", "#ffffff"), // purple

        new KeyValuePair<string, string>("#FF0000", "#000000"), // red
        new KeyValuePair<string, string>("#FFE400", "#000000"), // yellow
        new KeyValuePair<string, string>("#1e00ff", "#000000"), // blue
        new KeyValuePair<string, string>("#00FF1E", "#000000"), // green
        new KeyValuePair<string, string>("#d200ff", "#000000"), // purple

        new KeyValuePair<string, string>("#00ffffff", "#ffffff"), // none
        new KeyValuePair<string, string>("#00ffffff", "#FFE400"), // none
        new KeyValuePair<string, string>("#00ffffff", "#1e00ff"), // none
        new KeyValuePair<string, string>("#00ffffff", "#00FF1E"), // none
        new KeyValuePair<string, string>("#00ffffff", "#d200ff"), // none
        new KeyValuePair<string, string>("#00ffffff", "#000000"), // none
        new KeyValuePair<string, string>("#00ffffff", "#FF0000"), // none
    };

    /// <summary>
    /// The tool button that armed the latest drag mode. It is never cleared, so releasing Ctrl
    /// after any tool use clicks it again and re-arms that tool.
    /// </summary>
    private Button _lastToolCallerButton;
    /// <summary>
    /// Last opaque swatch checked. Solid shapes created later take its colours; while it is null
    /// they keep their own defaults.
    /// </summary>
    private RadioButton _selectedColorStrokeButtonSolid;
    /// <summary>
    /// Last transparent swatch checked. Stroke-only shapes and free lines created later take its
    /// colours; free lines use only its Foreground.
    /// </summary>
    private RadioButton _selectedColorStrokeButton;
    /// <summary>
    /// Handlers attached by ExecuteInDragMode, kept so ClearDragMode can detach them. A non-empty
    /// list also tells the Escape key that a tool is armed.
    /// </summary>
    private List<Delegate> _dragEvents = new();

    /// <summary>
    /// False until the first Loaded pass ends, so Activated events that come before it do not read
    /// the clipboard.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Created once, on the first content load. Clear, center-align and CenterAlignContents all
    /// leave it in place.
    /// </summary>
    private WatermarkComponent _watermarkComponent;
    /// <summary>
    /// Component under the pointer. Drag tools draw into its InnerCanvas, and nested components are
    /// added to its Children. Shapes clear it on MouseLeave and every type clears it on
    /// BeforeRemove.
    /// </summary>
    private BaseComponent _lastHoveredComponent;
    /// <summary>
    /// Stays null until Loaded; RenderImage returns early until then.
    /// </summary>
    private Preset LoadedPreset;
    /// <summary>
    /// Maps each generated radio Name to its background name, because BgRadioOnChecked only gets
    /// the radio.
    /// </summary>
    private readonly Dictionary<string, string> _backgroundMapping = new();

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only raises the flag; the clipboard is read when OnShowOperation next runs, on activation.
    /// </summary>
    public void ForceReload()
    {
        forceLoadFromClipboard = true;
    }

    /// <summary>
    /// Order matters here. The preset values go into the sliders before their ValueChanged handlers
    /// are attached, so loading does not trigger RenderImage and re-save the preset. The size combo
    /// gets its selection before SelectionChanged is attached, and ResizeBackground is then called
    /// once by hand.
    /// </summary>
    private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadedPreset = SettingsHelper.GetPreset("default");

        // LoadedPreset is already set here, which matters because a background picked at random
        // immediately runs BgRadioOnChecked, and that writes to the preset.
        LoadBackgrounds();
        LoadColorStrokes();
        SizeChanged += MainWindow_OnSizeChanged;

        // Only names are added, so SelectedItem is a string compared with OutputSize.Name
        // elsewhere.
        foreach (var size in ImageSizes)
            ComboSizes.Items.Add(size.Name);

        SliderRadius.Value = LoadedPreset.CornerRadius;
        SliderHPadding.Value = LoadedPreset.HorizontalPadding;
        SliderVPadding.Value = LoadedPreset.VerticalPadding;
        SliderImageOpacity.Value = LoadedPreset.ImageOpacity;
        SliderShadow.Value = LoadedPreset.ShadowDistance;
        SliderShadowOpacity.Value = LoadedPreset.ShadowStrength;
        SliderBackgroundScale.Value = LoadedPreset.BackgroundScale;

        SliderRadius.ValueChanged += SliderRadius_OnValueChanged;
        SliderHPadding.ValueChanged += SliderPadding_OnValueChanged;
        SliderVPadding.ValueChanged += SliderPadding_OnValueChanged;
        SliderImageOpacity.ValueChanged += SliderImageOpacity_OnValueChanged;
        SliderShadow.ValueChanged += SliderShadow_OnValueChanged;
        SliderShadowOpacity.ValueChanged += SliderShadowOpacity_OnValueChanged;
        SliderBackgroundScale.ValueChanged += SliderBackgroundScale_OnValueChanged;

        SliderTextShadow.ValueChanged += SliderTextShadowOnValueChanged;
        SliderTextShadowOpacity.ValueChanged += SliderTextShadowOpacityOnValueChanged;
        TextToolFont.SelectionChanged += TextToolFont_OnSelectionChanged;
        SliderRectangleRadius.ValueChanged += SliderRectangleRadiusOnValueChanged;

        // With no stored size the first entry, "4:3", is used. A stored name that is not in the
        // list leaves nothing selected, and ResizeBackground then returns early.
        if (!string.IsNullOrEmpty(LoadedPreset.BackgroundSize))
            ComboSizes.SelectedItem = LoadedPreset.BackgroundSize;
        else
            ComboSizes.SelectedIndex = 0;

        ResizeBackground();
        ComboSizes.SelectionChanged += ComboSizes_OnSelectionChanged;

        RenderOptions.SetBitmapScalingMode(MainGrid, BitmapScalingMode.HighQuality);

        // Loads a capture if the flag was raised before the window finished loading.
        OnShowOperation();

        if (!loaded)
        {
            OnShowOperation();
            loaded = true;
        }

        LabelVersion.Content = "SnapInker v" + ApplicationHelpers.GetCurrentVersion();

        // Being a tunnelling handler on the grid, this runs before the handlers of components
        // inside it. Every left press therefore first deselects everything and hides the panels,
        // and a component that is hit can then select itself again.
        RenderGrid.PreviewMouseLeftButtonDown += (o, args) =>
        {
            BaseComponent.DeselectAll();
            HideTools();
        };
        // The menu is rebuilt on each right press. It offers Paste only when the clipboard holds
        // an image or a file list; otherwise the grid has no menu.
        RenderGrid.PreviewMouseRightButtonDown += (o, args) =>
        {
            if (Clipboard.ContainsFileDropList() || Clipboard.ContainsImage())
            {
                RenderGrid.ContextMenu = new ContextMenu();

                var pasteItem = new MenuItem() { Header = "Paste" };
                pasteItem.Click += ButtonPaste_OnClick;
                RenderGrid.ContextMenu.Items.Add(pasteItem);
            }
            else
            {
                RenderGrid.ContextMenu = null;
            }
        };
    }

    /// <summary>
    /// Only selected rectangles follow the slider. Arrows disable the slider when selected, and
    /// ellipses leave its state as it was.
    /// </summary>
    private void SliderRectangleRadiusOnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        foreach (var comp in BaseComponent.AllComponents.Where(x => x is RectangleComponent && x.IsSelected))
            (comp as RectangleComponent).UpdateRadius(SliderRectangleRadius.Value);
    }

    /// <summary>
    /// Safe to call with nothing armed. A stored button handler is removed from both the down and
    /// the up event, because the list does not record which one it was attached to. Removing a
    /// handler that is not attached does nothing. Unlocking movement and resetting the cursor
    /// happen on every call.
    /// </summary>
    private void ClearDragMode()
    {
        if (_dragEvents.Any())
        {
            foreach (var evnt in _dragEvents)
            {
                if (evnt is MouseButtonEventHandler mouseButton)
                {
                    RenderGrid.MouseLeftButtonDown -= mouseButton;
                    RenderGrid.MouseLeftButtonUp -= mouseButton;
                }
                else if (evnt is MouseEventHandler mouseMove)
                {
                    RenderGrid.MouseMove -= mouseMove;
                }
            }

            _dragEvents.Clear();
        }

        BaseComponent.LockAllMovement(false);
        RenderGrid.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Arms a tool for one drag. The action gets (from, null, null, canvas) on press, (from, points
    /// so far, null, canvas) on each move with the left button held, and (from, all points, to,
    /// canvas) on release. Tool lambdas tell the phase apart by which arguments are null. All
    /// components are locked meanwhile, so pressing on one starts a drawing instead of moving it.
    /// </summary>
    private void ExecuteInDragMode(Action<Point, List<Point>, Point?, Canvas> action, Cursor useCursor = null, Button callerButton = null)
    {
        Point fromPoint = default;
        Point toPoint;

        // Disarms any previous tool first, so two tools never listen at once.
        ClearDragMode();

        _lastToolCallerButton = callerButton;

        BaseComponent.LockAllMovement(true);
        RenderGrid.Cursor = useCursor ?? System.Windows.Input.Cursors.Cross;

        var middlePoints = new List<Point>();

        MouseButtonEventHandler downHandler = null;
        MouseButtonEventHandler upHandler = null;
        MouseEventHandler moveHandler = null;

        // Captured by all three closures. It is chosen again on press, so the new item goes into
        // the hovered component's inner canvas or into RenderCanvas. Move and release then use
        // that same canvas for their coordinates.
        var canvas = _lastHoveredComponent?.InnerCanvas ?? RenderCanvas;
        downHandler = (sender, args) =>
        {
             canvas = _lastHoveredComponent?.InnerCanvas ?? RenderCanvas;
             fromPoint = args.GetPosition(canvas);
             action(fromPoint, null, null, canvas);
        };
        moveHandler = (sender, args) =>
        {
            // Moves with the left button up, such as hovering before the press, are ignored.
            if (args.LeftButton == MouseButtonState.Pressed)
            {
                var p = args.GetPosition(canvas);
                // The same list object is passed on every move and on release, so list.Last() is
                // always the newest pointer position. A new list is made for each arming.
                middlePoints.Add(p);

                action(fromPoint, middlePoints, null, canvas);
            }
        };

        upHandler = (sender, args) =>
        {
            toPoint = args.GetPosition(canvas);

            // The handlers detach themselves before the final call, so each arming yields exactly
            // one press-move-release cycle. ClearDragMode afterwards empties the list and unlocks
            // movement.
            RenderGrid.MouseLeftButtonDown -= downHandler;
            RenderGrid.MouseLeftButtonUp -= upHandler;
            RenderGrid.MouseMove -= moveHandler;

            RenderGrid.Cursor = System.Windows.Input.Cursors.Arrow;

            action(fromPoint, middlePoints, toPoint, canvas);

            ClearDragMode();
        };

        RenderGrid.MouseLeftButtonDown += downHandler;
        RenderGrid.MouseLeftButtonUp += upHandler;
        RenderGrid.MouseMove += moveHandler;

        _dragEvents.Add(downHandler);
        _dragEvents.Add(upHandler);
        _dragEvents.Add(moveHandler);
    }

    private void SliderTextShadowOpacityOnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RenderText();
    }

    private void SliderTextShadowOnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RenderText();
    }

    /// <summary>
    /// The flag is only consumed when an image is present; a file list on the clipboard does not
    /// count here.
    /// </summary>
    private void OnShowOperation()
    {
        if (forceLoadFromClipboard && Clipboard.ContainsImage())
        {
            forceLoadFromClipboard = false;
            LoadImageFromClipboard();
        }
    }

    private void HideTools()
    {
        ImageTools.Visibility = Visibility.Collapsed;
        TextTools.Visibility = Visibility.Collapsed;
        ShapeTools.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hides every panel first, so exactly the panels passed end up visible; pills pass two.
    /// </summary>
    private void ShowTool(params UIElement[] elements)
    {
        HideTools();
        foreach (var element in elements) element.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Uses the Tags set in LoadColorStrokes: stroke-only items see only transparent-fill swatches,
    /// and solid items see only opaque ones.
    /// </summary>
    private void ShowColorStrokes(bool strokeOnly)
    {
        foreach (RadioButton child in ColorStyles.Children)
        {
            child.Visibility = Visibility.Collapsed;
            if (strokeOnly && (string)child.Tag == "transparent") child.Visibility = Visibility.Visible;
            if (!strokeOnly && (string)child.Tag == "opaque") child.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Builds one radio per background, with a thumbnail as its content, in one shared group.
    /// </summary>
    private void LoadBackgrounds()
    {
        var style = FindResource("BgRadio") as Style;
        var selected = false;

        var imageCount = 0;
        foreach (var bg in _backgroundImages)
        {
            var uri = new Uri(string.Format(_imgPath, "assets/thumbs/" + bg + ".png"));
            var radio = new RadioButton
            {
                Content = new BitmapImage(uri)
            };
            radio.Style = style;
            // A GUID in "N" form may begin with a digit, and a WPF element Name must begin with a
            // letter or underscore, hence the prefix.
            radio.Name = "a" + Guid.NewGuid().ToString("N");
            radio.GroupName = "BackgroundImage";

            _backgroundMapping.Add(radio.Name, bg);

            radio.Checked += BgRadioOnChecked;

            // Index 0 ("NoBackground") is skipped, and each later radio is checked with chance
            // 333/999 = 1/3 until one is picked. The first candidate thus wins 1/3 of the time and
            // the second 2/9. If all 30 fail, which has a chance of about 5 in a million, nothing
            // is checked. Checking raises BgRadioOnChecked at once.
            if (imageCount > 0 && !selected)
            {
                var r = Random.Shared.Next(1, 1000) % 3 == 0;
                radio.IsChecked = r;
                selected = r;
            }

            BackgroundItems.Children.Add(radio);

            imageCount++;
        }
    }

    /// <summary>
    /// Builds one radio per colour pair, with the fill as Background and the stroke as Foreground.
    /// </summary>
    private void LoadColorStrokes()
    {
        var style = FindResource("ColorStrokeRadio") as Style;
        var brushCvt = new BrushConverter();

        foreach (var colorStroke in _colorStrokes)
        {
            var color = (SolidColorBrush)brushCvt.ConvertFrom(colorStroke.Key);
            var fgcolor = (SolidColorBrush)brushCvt.ConvertFrom(colorStroke.Value);
            var radio = new RadioButton
            {
                Style = style,
                Name = "a" + Guid.NewGuid().ToString("N"),
                Background = color,
                Foreground = fgcolor
            };
            radio.GroupName = "ColorStrokes";
            // The fill's alpha decides which shapes may show this swatch (see ShowColorStrokes).
            radio.Tag = color.Color.A == 0 ? "transparent" : "opaque";
            radio.Checked += ColorStrokeRadioOnChecked;

            ColorStyles.Children.Add(radio);
        }
    }

    /// <summary>
    /// Every selected shape and fixed shape gets both colours, and free lines get only the stroke.
    /// The swatch is then remembered in the transparent or the solid slot, according to its fill
    /// alpha, for shapes created later.
    /// </summary>
    private void ColorStrokeRadioOnChecked(object sender, RoutedEventArgs e)
    {
        var source = (RadioButton)sender;

        foreach (var comp in BaseComponent.AllComponents.Where(x=>x is ShapeComponent && x.IsSelected))
            (comp as ShapeComponent).UpdateColor(source.Background, source.Foreground);

        foreach (var comp in BaseComponent.AllComponents.Where(x => x is FixedShapeComponent && x.IsSelected))
            (comp as FixedShapeComponent).UpdateColor(source.Background, source.Foreground);

        foreach (var comp in BaseComponent.AllComponents.Where(x => x is FreeLineComponent && x.IsSelected))
            (comp as FreeLineComponent).UpdateColor(source.Foreground);

        var brush = source.Background as SolidColorBrush;
        if (brush != null && brush.Color.A == 0)
            _selectedColorStrokeButton = source;
        else
            _selectedColorStrokeButtonSolid = source;
    }

    /// <summary>
    /// Texts whose Tag is set are skipped. Their own OnSelected is copying their colour into this
    /// picker, and writing it back would be redundant.
    /// </summary>
    private void TextColor_OnColorChanged(object sender, RoutedEventArgs e)
    {
        var color = TextColor.SelectedColor;
        foreach (var comp in BaseComponent.AllComponents.Where(x => x is TextComponent && x.IsSelected))
        {
            var text = comp as TextComponent;
            if (text.Tag == null)
                text.UpdateColor(new SolidColorBrush(color));
        }
    }

    /// <summary>
    /// Same Tag guard as the text colour handler, applied to the text background.
    /// </summary>
    private void TextBackgroundColor_OnColorChanged(object sender, RoutedEventArgs e)
    {
        var color = TextBackgroundColor.SelectedColor;
        foreach (var comp in BaseComponent.AllComponents.Where(x => x is TextComponent && x.IsSelected))
        {
            var text = comp as TextComponent;
            if (text.Tag == null)
                text.UpdateBackground(new SolidColorBrush(color));
        }
    }

    /// <summary>
    /// The radio's generated Name is the key into _backgroundMapping.
    /// </summary>
    private void BgRadioOnChecked(object sender, RoutedEventArgs e)
    {
        var selectedRadio = ((RadioButton)e.Source).Name;
        var img = _backgroundMapping[selectedRadio];

        // The transparent case also sizes the canvas to its contents and locks the size combo. The
        // preset's BackgroundName is left unchanged in this branch.
        if (img == "NoBackground")
        {
            RenderCanvas.Background = new SolidColorBrush(Colors.Transparent);
            AutoSizeBackground();
            ComboSizes.IsEnabled = false;
        }
        else
        {
            // The full image, not the thumbnail, fills the canvas, and its name is saved to the
            // preset at once.
            var uri = new Uri(string.Format(_imgPath, "assets/" + img + ".png"));
            RenderCanvas.Background = new ImageBrush(new BitmapImage(uri));

            LoadedPreset.BackgroundName = img;
            SettingsHelper.SavePreset(LoadedPreset);

            ComboSizes.IsEnabled = true;
        }
    }

    /// <summary>
    /// Idempotent: the first content load creates the watermark with empty text at the canvas
    /// centre, and later calls return.
    /// </summary>
    public void LoadWatermarkComponent()
    {
        if (_watermarkComponent is not null)
            return;

        _watermarkComponent = new WatermarkComponent(RenderCanvas, "");
        _watermarkComponent.UpdatePositionToCenter();
    }

    /// <summary>
    /// The new image starts with the current slider values. It is then selected at once so the
    /// image panel shows, and it is centred.
    /// </summary>
    public ImageComponent LoadImageComponent(BitmapSource bitmap)
    {
        var comp = new ImageComponent(RenderCanvas, bitmap);
        comp.UpdateRadius(SliderRadius.Value);
        comp.UpdatePad(SliderHPadding.Value, SliderVPadding.Value);
        comp.UpdateOpacity(SliderImageOpacity.Value);
        comp.UpdateShadow(SliderShadowOpacity.Value, SliderShadow.Value);

        // ImageTools.Tag is "skip" while the sliders are set from the component. Each slider
        // change raises RenderImage, which returns early on the Tag instead of writing half-copied
        // values back or saving the preset.
        comp.OnSelected += sender =>
        {
            ImageTools.Tag = "skip";
            SliderShadow.Value = comp.Shadow;
            SliderShadowOpacity.Value = comp.ShadowOpacity;
            SliderImageOpacity.Value = comp.Opacity;
            SliderHPadding.Value = comp.HorizontalPadding;
            SliderVPadding.Value = comp.VerticalPadding;
            SliderRadius.Value = comp.Radius;
            ImageTools.Tag = null;

            ShowTool(ImageTools);
        };
        // There is no MouseLeave handler here, so after hovering an image, later drawings go into
        // its inner canvas until another component is hovered or the image is removed.
        comp.MouseEnter += sender => { _lastHoveredComponent = comp; };

        comp.BeforeRemove += sender =>
        {
            if (_lastHoveredComponent == comp)
                _lastHoveredComponent = null;

            return true;
        };
        comp.RaiseOnSelectEvent();
        comp.UpdatePositionToCenter();

        return comp;
    }

    /// <summary>
    /// The new text takes its style from the text panel. When canvas is another component's
    /// InnerCanvas and cloneMode is false, _lastHoveredComponent must be that component; LoadPill
    /// sets it before calling.
    /// </summary>
    public TextComponent LoadTextComponent(Canvas canvas, bool cloneMode = false)
    {
        var comp = new TextComponent(canvas);
        comp.UpdateShadow(SliderTextShadowOpacity.Value, SliderTextShadow.Value);
        comp.UpdateBold(ToggleBold.IsChecked == true);
        comp.UpdateItalic(ToggleItalic.IsChecked == true);
        comp.UpdateUnderline(ToggleUnderline.IsChecked == true);
        comp.UpdateFont((FontFamily)TextToolFont.SelectedValue);
        comp.UpdateColor(new SolidColorBrush(TextColor.SelectedColor));
        comp.UpdateBackground(new SolidColorBrush(TextBackgroundColor.SelectedColor));

        // The component's own Tag guards this copy. RenderText stops and the colour handlers skip
        // this text while the panel controls are being set.
        comp.OnSelected += sender =>
        {
            comp.Tag = "skip";
            TextToolText.Text = comp.GetText();
            TextToolText.IsReadOnly = comp.ReadOnly;
            SliderTextShadow.Value = comp.Shadow;
            SliderTextShadowOpacity.Value = comp.ShadowOpacity;
            TextToolFont.SelectedValue = comp.FontFamily;
            ToggleBold.IsChecked = comp.Bold;
            ToggleUnderline.IsChecked = comp.Underline;
            ToggleItalic.IsChecked = comp.Italic;
            // These casts rely on text colours always being SolidColorBrushes, which every caller
            // in this window supplies.
            TextColor.SelectedColor = (comp.Color as SolidColorBrush).Color;
            TextBackgroundColor.SelectedColor = (comp.Background as SolidColorBrush).Color;
            comp.Tag = null;

            ShowTool(TextTools);
        };
        comp.RaiseOnSelectEvent();
        comp.UpdatePositionToCenter();

        if (canvas != RenderCanvas && !cloneMode)
            _lastHoveredComponent.Children.Add(comp);

        // Hides the empty-canvas actions, creates the watermark if needed and re-runs RenderImage,
        // which also saves the preset.
        DoPostImageLoad();

        return comp;
    }

    /// <summary>
    /// Takes its colours from the remembered swatch that matches its kind, either transparent or
    /// solid.
    /// </summary>
    public ArrowComponent LoadArrowComponent(Canvas canvas, bool strokeOnly, double width = 200, double height = 20, bool cloneMode = false)
    {
        var comp = new ArrowComponent(canvas, strokeOnly, width, height);
        if (strokeOnly && _selectedColorStrokeButton is not null)
            comp.UpdateColor(_selectedColorStrokeButton.Background, _selectedColorStrokeButton.Foreground);
        if (!strokeOnly && _selectedColorStrokeButtonSolid is not null)
            comp.UpdateColor(_selectedColorStrokeButtonSolid.Background, _selectedColorStrokeButtonSolid.Foreground);

        // Arrows have no corner radius, so the shared radius slider is disabled while one is
        // selected.
        comp.OnSelected += sender =>
        {
            ShowTool(ShapeTools);
            SliderRectangleRadius.IsEnabled = false;

            ShowColorStrokes(strokeOnly);
        };
        comp.MouseEnter += sender => { _lastHoveredComponent = comp; };
        comp.MouseLeave += sender =>
        {
            if (_lastHoveredComponent == comp)
                _lastHoveredComponent = null;
        };

        comp.BeforeRemove += sender =>
        {
            if (_lastHoveredComponent == comp)
                _lastHoveredComponent = null;

            return true;
        };
        comp.RaiseOnSelectEvent();
        comp.UpdatePositionToCenter();

        if (canvas != RenderCanvas && !cloneMode)
            _lastHoveredComponent.Children.Add(comp);

        DoPostImageLoad();

        return comp;
    }

    /// <summary>
    /// The starting corner radius comes from the rectangle radius slider.
    /// </summary>
    public RectangleComponent LoadRectangleComponent(Canvas canvas, bool strokeOnly, double width = 200, double height = 100, bool cloneMode = false)
    {
        var comp = new RectangleComponent(canvas, strokeOnly, SliderRectangleRadius.Value, width, height);
        if (strokeOnly && _selectedColorStrokeButton is not null)
            comp.UpdateColor(_selectedColorStrokeButton.Background, _selectedColorStrokeButton.Foreground);
        if (!strokeOnly && _selectedColorStrokeButtonSolid is not null)
            comp.UpdateColor(_selectedColorStrokeButtonSolid.Background, _selectedColorStrokeButtonSolid.Foreground);

        // A pill's selection passes on to its number text, and both the shape and text panels are
        // shown. The radius slider is then enabled and set to this rectangle's radius.
        comp.OnSelected += sender =>
        {
            if (comp.IsPill)
            {
                comp.PillTextComponent.Select();
                comp.PillTextComponent.RaiseOnSelectEvent();
                ShowTool(ShapeTools, TextTools);
            }
            else
            {
                ShowTool(ShapeTools);
            }

            SliderRectangleRadius.IsEnabled = true;
            SliderRectangleRadius.Value = comp.CornerRadius;

            ShowColorStrokes(strokeOnly);
        };
        comp.MouseEnter += sender => { _lastHoveredComponent = comp; };
        comp.MouseLeave += sender =>
        {
            if (_lastHoveredComponent == comp)
                _lastHoveredComponent = null;
        };

        comp.BeforeRemove += sender =>
        {
            if (_lastHoveredComponent == comp)
                _lastHoveredComponent = null;

            return true;
        };
        comp.RaiseOnSelectEvent(); 
        comp.UpdatePositionToCenter();

        if (canvas != RenderCanvas && !cloneMode)
            _lastHoveredComponent.Children.Add(comp);

        DoPostImageLoad();

        return comp;
    }

    /// <summary>
    /// Built like the rectangle, but with no corner radius, so the radius slider is left as the
    /// previous selection set it.
    /// </summary>
    public EllipseComponent LoadEllipseComponent(Canvas canvas, bool strokeOnly, double width = 200, double height = 100, bool cloneMode = false)
    {
        var comp = new EllipseComponent(canvas, strokeOnly, width, height);
        if (strokeOnly && _selectedColorStrokeButton is not null)
            comp.UpdateColor(_selectedColorStrokeButton.Background, _selectedColorStrokeButton.Foreground);
        if (!strokeOnly && _selectedColorStrokeButtonSolid is not null)
            comp.UpdateColor(_selectedColorStrokeButtonSolid.Background, _selectedColorStrokeButtonSolid.Foreground);

        comp.OnSelected += sender =>
        {
            if (comp.IsPill)
            {
                comp.PillTextComponent.Select();
                comp.PillTextComponent.RaiseOnSelectEvent();
                ShowTool(ShapeTools, TextTools);
            }
            else
            {
                ShowTool(ShapeTools);
            }

            ShowColorStrokes(strokeOnly);
        };
        comp.MouseEnter += sender => { _lastHoveredComponent = comp; };
        comp.MouseLeave += sender =>
        {
            if (_lastHoveredComponent == comp)
                _lastHoveredComponent = null;
        };

        comp.BeforeRemove += sender =>
        {
            if (_lastHoveredComponent == comp)
                _lastHoveredComponent = null;

            return true;
        };
        comp.RaiseOnSelectEvent();
        comp.UpdatePositionToCenter();

        if (canvas != RenderCanvas && !cloneMode)
            _lastHoveredComponent.Children.Add(comp);

        DoPostImageLoad();

        return comp;
    }

    /// <summary>
    /// Free lines use only the stroke colour of the last transparent swatch, and their panel always
    /// offers stroke swatches.
    /// </summary>
    public FreeLineComponent LoadFreeLineComponent(Canvas canvas, bool cloneMode = false)
    {
        var comp = new FreeLineComponent(canvas);
        if (_selectedColorStrokeButton is not null)
            comp.UpdateColor(_selectedColorStrokeButton.Foreground);

        comp.OnSelected += sender =>
        {
            ShowTool(ShapeTools);
            ShowColorStrokes(true);
        };
        comp.MouseEnter += sender => { _lastHoveredComponent = comp; };
        comp.MouseLeave += sender =>
        {
            if (_lastHoveredComponent == comp)
                _lastHoveredComponent = null;
        };

        comp.BeforeRemove += sender =>
        {
            if (_lastHoveredComponent == comp)
                _lastHoveredComponent = null;

            return true;
        };
        comp.RaiseOnSelectEvent();

        if (canvas != RenderCanvas && !cloneMode)
            _lastHoveredComponent.Children.Add(comp);

        DoPostImageLoad();

        return comp;
    }

    /// <summary>
    /// Every load path ends here, so the watermark appears with the first content of any kind.
    /// </summary>
    private void DoPostImageLoad()
    {
        StackRenderAreaActions.Visibility = Visibility.Hidden;
        LoadWatermarkComponent();
        RenderImage();
    }

    /// <summary>
    /// OnLoad caching decodes the whole image inside EndInit, before the memory stream is disposed.
    /// The catch also covers LoadImageFromBitmap, so any failure, whether in decoding or in adding
    /// the component, shows the same message.
    /// </summary>
    private void LoadImageBytes(byte[] array)
    {
        try
        {
            using var stream = new MemoryStream(array);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            LoadImageFromBitmap(bitmap);
        }
        catch (Exception)
        {
            MessageBox.Show("The image is either corrupt or the image format is not supported", "Error", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A bitmap on the clipboard wins over a file list. More than 15 files are rejected as a whole.
    /// Any exception thrown here is swallowed, including a file read error, and that ends the loop
    /// over the remaining files.
    /// </summary>
    private void LoadImageFromClipboard()
    {
        try
        {
            if (!Clipboard.ContainsImage() && !Clipboard.ContainsFileDropList())
                return;

            if (Clipboard.ContainsImage())
            {
                var source = Clipboard.GetImage();
                if (source is not null)
                {
                    LoadImageFromBitmap(source);
                }
            }
            else if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                if (files.Count > 15)
                {
                    MessageBox.Show("Maximum 15 files can be imported at one time", "Error", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                foreach (var file in files)
                    LoadImageBytes(System.IO.File.ReadAllBytes(file));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Round-trips the source through PNG, so clipboard bitmaps and decoded files both arrive as a
    /// BitmapImage. The PNG is read from its start and decoded during EndInit, before the stream is
    /// disposed.
    /// </summary>
    private void LoadImageFromBitmap(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        using var stream = new MemoryStream();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(stream);
        stream.Position = 0;

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();

        LoadImageComponent(image);

        // LoadImageComponent does not call DoPostImageLoad itself, so the watermark and preset
        // update happen here.
        DoPostImageLoad();
    }

    /// <summary>
    /// Recomputes the canvas size from the combo and the scale slider, re-centres the contents,
    /// then lowers the zoom until no scrollbar is needed.
    /// </summary>
    private void ResizeBackground()
    {
        if (ComboSizes.SelectedItem is null)
            return;

        RenderCanvas.Margin = new Thickness(0, 0, 0, 0);
        RenderCanvas.RenderTransform = null;

        var sz = ComboSizes.SelectedItem.ToString();
        var custom = sz == "Custom";

        CustomBackgroundSizePanel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;

        if (custom)
        {
            // Custom width and height fall back to 500 when the text is not a number, and are
            // kept between 0 and 5000. OutputSize is a struct, so the list entry is replaced rather
            // than modified.
            if (!int.TryParse(CustomWidth.Text, out var cw))
                cw = 500;
            if (cw > 5000)
                cw = 5000;
            if (cw < 0)
                cw = 0;
            // Examples: "abc" becomes 500, "7000" becomes 5000 and "-3" becomes 0.
            ImageSizes[^1] = ImageSizes[^1].WithNewWidth(cw);

            if (!int.TryParse(CustomHeight.Text, out var ch))
                ch = 500;
            if (ch > 5000)
                ch = 5000;
            if (ch < 0)
                ch = 0;
            ImageSizes[^1] = ImageSizes[^1].WithNewHeight(ch);
        }

        // Found by name; for "Custom" this is the entry just updated above.
        var outputSize = ImageSizes.Find(x => x.Name == sz);
        if (custom)
        {
            // Writing Text raises TextChanged, which would call ResizeBackground again. The
            // handler is detached around the write. The boxes then show the clamped value, so
            // typing 7000 is rewritten to 5000.
            CustomWidth.TextChanged -= CustomWidth_OnTextChanged;
            CustomWidth.Text = outputSize.Width.ToString();
            CustomWidth.TextChanged += CustomWidth_OnTextChanged;

            CustomHeight.TextChanged -= CustomHeight_OnTextChanged;
            CustomHeight.Text = outputSize.Height.ToString();
            CustomHeight.TextChanged += CustomHeight_OnTextChanged;
        }

        // Example: "16:9" at scale 0.25 is 1600x900 times 0.75, which gives 1200x675.
        var scaledSize = outputSize.GetScaled(SliderBackgroundScale.Value);
        var width = scaledSize.Width;
        var height = scaledSize.Height;

        RenderCanvas.Width = width;
        RenderCanvas.Height = height;
        RenderCanvas.UpdateLayout();

        // Runs after UpdateLayout so the new canvas size is already applied.
        CenterAlignContents();
        UpdateWatermarkPosition();

        // Fit-to-view: zoom restarts at 1 and drops by 0.1 per pass while any scrollbar is shown.
        // The slider clamps its Value, so the minimum check ends the loop.
        SliderZoom.Value = 1;
        CanvasScrollViewer.UpdateLayout();

        while (CanvasScrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible ||
               CanvasScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
        {
            SliderZoom.Value -= 0.1;
            CanvasScrollViewer.UpdateLayout();

            if (SliderZoom.Value <= SliderZoom.Minimum)
                break;
        }
    }

    /// <summary>
    /// Does nothing on an empty canvas. Each dimension grows by AutoSizeOffset; for example,
    /// contents of 800x450 give a custom size of 950x600. Choosing "Custom" and setting the scale
    /// to 0 each re-run ResizeBackground through their change handlers when the value actually
    /// changes.
    /// </summary>
    private void AutoSizeBackground()
    {
        if (BaseComponent.AllComponents.Count == 0)
            return;

        var rect = BaseComponent.GetBoundingRectangle();

        if (rect is not null)
        {
            CustomWidth.Text = (rect.Value.Width + AutoSizeOffset).ToString();
            CustomHeight.Text = (rect.Value.Height + AutoSizeOffset).ToString();
            ComboSizes.SelectedItem = "Custom";

            SliderBackgroundScale.Value = 0;
        }

        CenterAlignContents();
    }

    /// <summary>
    /// Shifts components so the bounding box's top-left lands at (75, 75). A box at (200, 120)
    /// moves every component by (-125, -45). With selectedOnly, the offset still comes from the
    /// full bounding box, but only selected components move.
    /// </summary>
    private void CenterAlignContents(bool selectedOnly = false)
    {
        var rect = BaseComponent.GetBoundingRectangle();
        if (rect is not null)
        {
            var x = rect.Value.X - 75;
            var y = rect.Value.Y - 75;
            foreach (var component in BaseComponent.AllComponents.Where(x => x is not WatermarkComponent && (!selectedOnly || x.IsSelected)))
                component.UpdatePosition(component.GetRenderedX() - x, component.GetRenderedY() - y);
        }
    }

    /// <summary>
    /// With content, the watermark's right edge sits 10 units left of the bounding box's right
    /// edge, and its top sits 10 below the box's bottom. Without content it sits 10 units in from
    /// the canvas's bottom-right corner.
    /// </summary>
    public void UpdateWatermarkPosition()
    {
        if (_watermarkComponent is not null)
        {
            var rect = BaseComponent.GetBoundingRectangle();
            if (rect is not null)
            {
                _watermarkComponent.UpdatePosition(
                    rect.Value.Width + rect.Value.Left - _watermarkComponent.Width - 10,
                    rect.Value.Height + rect.Value.Top + 10);
            }
            else
            {
                _watermarkComponent.UpdatePosition(RenderCanvas.Width - _watermarkComponent.Width - 10,
                    RenderCanvas.Height - _watermarkComponent.Height - 10);
            }
        }
    }

    private void RenderImage()
    {
        if (LoadedPreset is null)
            return;

        // Set only while LoadImageComponent's OnSelected copies values into the sliders.
        if (ImageTools.Tag is not null)
            return;

        // The sliders apply only to selected images. The preset below is updated and saved on
        // every call, even when nothing is selected.
        foreach (var comp in BaseComponent.AllComponents.Where(x => x is ImageComponent && x.IsSelected))
        {
            (comp as ImageComponent).UpdateRadius(SliderRadius.Value);
            (comp as ImageComponent).UpdatePad(SliderHPadding.Value, SliderVPadding.Value);
            (comp as ImageComponent).UpdateOpacity(SliderImageOpacity.Value);
            (comp as ImageComponent).UpdateShadow(SliderShadowOpacity.Value, SliderShadow.Value);
            (comp as ImageComponent).RenderedElement.UpdateLayout();
        }

        LoadedPreset.CornerRadius = SliderRadius.Value;
        LoadedPreset.HorizontalPadding = SliderHPadding.Value;
        LoadedPreset.VerticalPadding = SliderVPadding.Value;
        LoadedPreset.ImageOpacity = SliderImageOpacity.Value;
        LoadedPreset.ShadowDistance = SliderShadow.Value;
        LoadedPreset.ShadowStrength = SliderShadowOpacity.Value;
        LoadedPreset.BackgroundSize = ComboSizes.SelectedItem.ToString();
        LoadedPreset.BackgroundScale = SliderBackgroundScale.Value;

        SettingsHelper.SavePreset(LoadedPreset);
        UpdateWatermarkPosition();
    }

    /// <summary>
    /// Returns on the first text whose Tag is set, which is the text whose OnSelected is filling
    /// the panel.
    /// </summary>
    private void RenderText()
    {
        foreach (var comp in BaseComponent.AllComponents.Where(x => x is TextComponent && x.IsSelected))
        {
            var text = comp as TextComponent;
            if (comp.Tag is not null)
                return;

            text.UpdateShadow(SliderTextShadowOpacity.Value, SliderTextShadow.Value);
            text.UpdateBold(ToggleBold.IsChecked == true);
            text.UpdateItalic(ToggleItalic.IsChecked == true);
            text.UpdateUnderline(ToggleUnderline.IsChecked == true);
            text.UpdateFont((FontFamily)TextToolFont.SelectedValue);
            text.UpdateColor(new SolidColorBrush(TextColor.SelectedColor));
            text.UpdateBackground(new SolidColorBrush(TextBackgroundColor.SelectedColor));
        }
    }

    /// <summary>
    /// Deselects first so selection handles are not drawn. It then removes the zoom transform and
    /// cache mode and makes the grid background transparent, so the empty areas render fully
    /// transparent and Trim can cut them away. All three are restored after rendering.
    /// </summary>
    public Bitmap GetImage()
    {
        BaseComponent.DeselectAll();

        // Export size is looked up by name and scaled like the canvas.
        var size = ImageSizes.Find(x => x.Name == ComboSizes.SelectedItem.ToString()).GetScaled(SliderBackgroundScale.Value);
        var layout = RenderGrid.LayoutTransform;
        var cache = RenderCanvas.CacheMode;
        var bgColor = RenderGrid.Background;
        RenderCanvas.CacheMode = null;
        RenderGrid.LayoutTransform = null;
        RenderGrid.UpdateLayout();
        RenderGrid.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));

        var dpi = DisplayScalingHelper.GetCurrentDisplayScale(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        // Takes the larger value in each direction. A size of 1200x675 and a grid of 1400x600 give
        // 1400x675.
        var max = new Size(Math.Max(size.Width, RenderGrid.ActualWidth), Math.Max(size.Height, RenderGrid.ActualHeight));
        dpi = 1;

        RenderGrid.Measure(max);
        RenderGrid.Arrange(new Rect(max));
        RenderGrid.UpdateLayout();

        // At 96 DPI one bitmap pixel equals one layout unit.
        var dpiX = 96;
        var dpiY = 96;
        var renderTargetBitmap = new RenderTargetBitmap(Convert.ToInt32(max.Width * dpi), Convert.ToInt32(max.Height * dpi),
            dpiX, dpiY, PixelFormats.Pbgra32);
        renderTargetBitmap.Render(RenderGrid);

        RenderGrid.LayoutTransform = layout;
        RenderCanvas.CacheMode = cache;
        RenderGrid.Background = bgColor;

        RenderGrid.Measure(new Size(0, 0));
        RenderGrid.Arrange(new Rect());
        RenderGrid.UpdateLayout();

        return Trim(renderTargetBitmap);
    }

    /// <summary>
    /// Encodes to PNG and reads it back as a GDI+ Bitmap, then crops to the smallest rectangle
    /// holding every pixel that has any non-zero channel. Only fully transparent black counts as
    /// empty.
    /// </summary>
    private Bitmap Trim(RenderTargetBitmap renderedBitmap)
    {
        using var ms = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(renderedBitmap));

        encoder.Save(ms);

        using var bitmap = new Bitmap(ms);

        var min = new System.Drawing.Point(int.MaxValue, int.MaxValue);
        var max = new System.Drawing.Point(int.MinValue, int.MinValue);

        // Example: non-empty pixels spanning x from 75 to 874 and y from 75 to 524 give min (75,
        // 75) and max (874, 524), so the crop is 800x450.
        for (var left = 0; left < bitmap.Width; left++)
        for (var top = 0; top < bitmap.Height; top++)
        {
            var pixelColor = bitmap.GetPixel(left, top);
            if (pixelColor.R != 0 || pixelColor.G != 0 || pixelColor.B != 0 || pixelColor.A != 0)
            {
                if (left < min.X) min.X = left;
                if (top < min.Y) min.Y = top;

                if (left > max.X) max.X = left;
                if (top > max.Y) max.Y = top;
            }
        }

        var gfx = Graphics.FromImage(bitmap);

        using (gfx)
        {
            // The +1 makes the max pixel part of the crop, since min and max are both inclusive.
            var rect = new Rectangle(min.X, min.Y, max.X - min.X + 1, max.Y - min.Y + 1);
            var target = new Bitmap(rect.Width, rect.Height);
            // The cropped image keeps the source's resolution.
            target.SetResolution(gfx.DpiX, gfx.DpiY);

            using (var graphics = Graphics.FromImage(target))
            {
                graphics.InterpolationMode = gfx.InterpolationMode;

                graphics.DrawImage(
                    bitmap, 0, 0,
                    rect,
                    GraphicsUnit.Pixel);
            }

            return target;
        }
    }

    /// <summary>
    /// Writes PNG data to the caller's stream at its current position and leaves the stream open.
    /// </summary>
    public static void SaveAsPng(Bitmap src, Stream outputStream)
    {
        src.Save(outputStream, ImageFormat.Png);
    }

    private void SliderRadius_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RenderImage();
    }

    private void SliderPadding_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RenderImage();
    }

    private void SliderShadow_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RenderImage();
    }

    private void SliderShadowOpacity_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RenderImage();
    }

    private void ComboSizes_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ResizeBackground();
    }

    private void SliderBackgroundScale_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ResizeBackground();
    }

    /// <summary>
    /// A window resize fits the zoom again and re-runs RenderImage, which also saves the preset.
    /// </summary>
    private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ResizeBackground();
        RenderImage();
    }

    /// <summary>
    /// This is how a capture comes back. After the first load, each activation checks the flag
    /// raised before the overlay was shown.
    /// </summary>
    private void MainWindow_OnActivated(object sender, EventArgs e)
    {
        if (loaded)
            OnShowOperation();
    }

    private void CommandBinding_OnCanExecutePaste(object sender, CanExecuteRoutedEventArgs e)
    {
        // Paste is allowed only for an image or a file list on the clipboard.
        e.CanExecute = Clipboard.ContainsImage() || Clipboard.ContainsFileDropList();
    }

    private void CommandBinding_OnExecutedPaste(object sender, ExecutedRoutedEventArgs e)
    {
        LoadImageFromClipboard();
    }

    private void CommandBinding_OnCanExecuteCopy(object sender, CanExecuteRoutedEventArgs e)
    {
        // Copy is allowed once any component exists, and the watermark counts too.
        e.CanExecute = BaseComponent.AllComponents.Count > 0;
    }

    private void CommandBinding_OnExecutedCopy(object sender, ExecutedRoutedEventArgs e)
    {
        CopyAndClose();
    }

    /// <summary>
    /// Each dropped file is read into memory and decoded on its own. A file that can't be read or
    /// decoded shows a message and the others continue. Unlike paste, there is no 15-file limit
    /// here.
    /// </summary>
    private void RenderGrid_OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            foreach (var file in files)
            {
                try
                {
                    LoadImageBytes(System.IO.File.ReadAllBytes(file));
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }

    private void SliderImageOpacity_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RenderImage();
    }

    private void CheckboxWatermark_OnChecked(object sender, RoutedEventArgs e)
    {
        RenderImage();
    }

    private void CheckboxWatermark_OnUnchecked(object sender, RoutedEventArgs e)
    {
        RenderImage();
    }

    private void TextBoxWatermark_OnTextChanged(object sender, TextChangedEventArgs e)
    {
    }

    /// <summary>
    /// Closing only hides the window to the tray, or minimises it to the taskbar when "Minimize on
    /// close" is ticked, so it and its canvas stay alive for the next capture.
    /// </summary>
    private void MainWindow_OnClosing(object sender, CancelEventArgs e)
    {
        e.Cancel = true;
        if (Properties.Settings.Default.MinimizeOnClose)
            WindowState = WindowState.Minimized;
        else
            Hide();
    }

    /// <summary>
    /// Hides the editor and blocks the UI thread for one second before showing the capture overlay.
    /// The flag makes the next activation load the clipboard image.
    /// </summary>
    private void ButtonCapture_OnClick(object sender, RoutedEventArgs e)
    {
        Hide();
        Thread.Sleep(1000);
        forceLoadFromClipboard = true;
        App.ShowScreenCaptureWindows();
    }

    /// <summary>
    /// Read errors are shown here, and decode errors are shown by LoadImageBytes.
    /// </summary>
    private void ButtonOpen_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp",
            Title = "Open Image",
            Multiselect = false
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                LoadImageBytes(System.IO.File.ReadAllBytes(dialog.FileName));
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// An empty canvas is not saved. FileMode.Create replaces an existing file after the dialog's
    /// overwrite prompt.
    /// </summary>
    private void ButtonSave_OnClick(object sender, RoutedEventArgs e)
    {
        if (BaseComponent.AllComponents.Count == 0)
            return;

        var dialog = new SaveFileDialog
        {
            Filter = "Image Files|*.png",
            Title = "Save Image",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() == true)
        {
            using var bitmap = GetImage();

            using var fileStream = new FileStream(dialog.FileName, FileMode.Create);
            SaveAsPng(bitmap, fileStream);
        }
    }

    private void ButtonPaste_OnClick(object sender, RoutedEventArgs e)
    {
        LoadImageFromClipboard();
    }

    private void ButtonCopyToClipboard_OnClick(object sender, RoutedEventArgs e)
    {
        CopyAndClose();
    }

    /// <summary>
    /// The result goes onto the clipboard as a file-drop list pointing at a new PNG in the temp
    /// folder, not as bitmap data. The file is not removed here, because the clipboard refers to it
    /// by path. The window is then hidden.
    /// </summary>
    private void CopyAndClose()
    {
        if (BaseComponent.AllComponents.Count == 0)
            return;

        using var bmp = GetImage();

        var tempfile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        using var stream = new FileStream(tempfile, FileMode.Create);
        SaveAsPng(bmp, stream);

        var fileCollection = new StringCollection
        {
            tempfile
        };

        Clipboard.SetFileDropList(fileCollection);

        Hide();
    }

    private BitmapImage ConvertToBitmapImage(Bitmap src)
    {
        var ms = new MemoryStream();
        src.Save(ms, ImageFormat.Png);
        var image = new BitmapImage();
        image.BeginInit();
        ms.Seek(0, SeekOrigin.Begin);
        image.StreamSource = ms;
        image.EndInit();
        return image;
    }

    /// <summary>
    /// Escape first disarms an armed tool, and only hides the window when no tool is armed.
    /// </summary>
    private void MainWindow_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (_dragEvents.Any())
            {
                ClearDragMode();
            }
            else
            {
                Hide();
            }
        }
        if (e.Key == Key.Delete)
        {
            // Only the first selected component in AllComponents is removed, even when several are
            // selected.
            var component = BaseComponent.AllComponents.FirstOrDefault(x => x.IsSelected);
            if (component is not null)
            {
                component.RemoveComponent();
            }
        }
    }

    /// <summary>
    /// Releasing Ctrl clicks the last tool button again, so a tool can be used repeatedly while
    /// Ctrl is pressed between drags.
    /// </summary>
    private void MainWindow_OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
        {
            if (_lastToolCallerButton is not null)
            {
                _lastToolCallerButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, _lastToolCallerButton));
            }
        }
    }

    private void CommandBinding_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Enables the command bound here, which saves, once any component exists.
        e.CanExecute = BaseComponent.AllComponents.Count > 0;
    }

    private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        ButtonSave_OnClick(sender, e);
    }

    /// <summary>
    /// The text goes to every selected text first, and RenderText then applies the panel's style.
    /// </summary>
    private void TextToolText_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        foreach (var comp in BaseComponent.AllComponents.Where(x => x is TextComponent && x.IsSelected))
        {
            (comp as TextComponent).UpdateText(TextToolText.Text);
        }

        RenderText();
    }

    private void ButtonAddText_OnClick(object sender, RoutedEventArgs e)
    {
        // Acts only in the press phase, placing the new text at the press point; move and release
        // are ignored.
        ExecuteInDragMode((from, list, to, canvas) =>
        {
            if (list is null && to is null) 
                LoadTextComponent(canvas).UpdatePosition(from.X, from.Y);
        }, Cursors.IBeam, (Button)sender);
    }

    private void TextToolFont_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RenderText();
    }

    private void ToggleBold_OnClick(object sender, RoutedEventArgs e)
    {
        RenderText();
    }

    private void ToggleItalic_OnClick(object sender, RoutedEventArgs e)
    {
        RenderText();
    }

    private void ToggleUnderline_OnClick(object sender, RoutedEventArgs e)
    {
        RenderText();
    }

    /// <summary>
    /// Press creates a 200x20 arrow at the press point. Each move sets its length to the distance
    /// to the pointer and rotates it toward the pointer. Pressing from (100, 100) with the pointer
    /// at (160, 180) gives a length of 100.
    /// </summary>
    private void ButtonArrow_OnClick(object sender, RoutedEventArgs e)
    {
        ArrowComponent arrowComponent = null;
        ExecuteInDragMode((from, list, to, canvas) =>
        {
            if(list is null && to is null)
            {
                arrowComponent = LoadArrowComponent(canvas, !IsSolidButtonClicked(sender));
                arrowComponent.UpdatePosition(from.X, from.Y);
            }
            else if (to is null && arrowComponent is not null)
            {
                var targetPoint = list.Last();
                arrowComponent.SetWidth(CommonHelpers.CalculateLength(from, targetPoint));
                arrowComponent.Rotate(CommonHelpers.CalculateAngle(from, targetPoint));
            }
        }, null, (Button)sender);
    }

    private void ButtonSquare_OnClick(object sender, RoutedEventArgs e)
    {
        RectangleComponent rectangleComponent = null;
        ExecuteInDragMode((from, list, to, canvas) =>
        {
            if (list is null && to is null)
            {
                // Starts at 1x1. While dragging only the size changes, to the absolute x and y
                // distance from the press point; the position stays where it was placed.
                rectangleComponent = LoadRectangleComponent(canvas, !IsSolidButtonClicked(sender), 1, 1, false);
                rectangleComponent.UpdatePosition(from.X, from.Y);
            }
            else if (to is null && rectangleComponent is not null)
            {
                var targetPoint = list.Last();
                rectangleComponent.SetWidth(Math.Abs(from.X - targetPoint.X));
                rectangleComponent.SetHeight(Math.Abs(from.Y - targetPoint.Y));
            }
        }, null, (Button)sender);
    }

    private void ButtonCircle_OnClick(object sender, RoutedEventArgs e)
    {
        EllipseComponent ellipseComponent = null;
        ExecuteInDragMode((from, list, to, canvas) =>
        {
            if (list is null && to is null)
            {
                // Same drag rule as the rectangle: the size follows the pointer and the position
                // stays at the press point.
                ellipseComponent = LoadEllipseComponent(canvas, !IsSolidButtonClicked(sender), 1, 1, false);
                ellipseComponent.UpdatePosition(from.X, from.Y);
            }
            else if (to is null && ellipseComponent is not null)
            {
                var targetPoint = list.Last();
                ellipseComponent.SetWidth(Math.Abs(from.X - targetPoint.X));
                ellipseComponent.SetHeight(Math.Abs(from.Y - targetPoint.Y));
            }
        }, null, (Button)sender);
    }

    /// <summary>
    /// The line cannot be moved or resized while drawing, so the drag draws instead of dragging the
    /// line. On release it is finalized and made movable again, while resizing stays locked. Width
    /// and height follow only the press point and the latest point, not the full extent of the
    /// path.
    /// </summary>
    private void ButtonFreeLine_OnClick(object sender, RoutedEventArgs e)
    {
        FreeLineComponent freeLineComponent = null;
        ExecuteInDragMode((from, list, to, canvas) =>
        {
            if (list is null && to is null)
            {
                freeLineComponent = LoadFreeLineComponent(canvas);
                freeLineComponent.LockMovement();
                freeLineComponent.LockResize();
                freeLineComponent.UpdatePosition(from.X, from.Y);
            }
            else if (to is null && freeLineComponent is not null)
            {
                var targetPoint = list.Last();
                freeLineComponent.SetPoints(list);
                freeLineComponent.SetWidth(Math.Abs(from.X - targetPoint.X));
                freeLineComponent.SetHeight(Math.Abs(from.Y - targetPoint.Y));
            }
            else if(to is not null && freeLineComponent is not null)
            {
                freeLineComponent.FinalizeLine();
                freeLineComponent.LockMovement(false);
            }
        }, null, (Button)sender);
    }

    private void ButtonRectanglePill_OnClick(object sender, RoutedEventArgs e)
    {
        LoadPill<RectangleComponent>(sender);
    }

    private void ButtonCircularPill_OnClick(object sender, RoutedEventArgs e)
    {
        LoadPill<EllipseComponent>(sender);
    }

    /// <summary>
    /// On press it creates a 40x40 solid shape and marks it as a pill. It then makes the shape the
    /// hovered component, so LoadTextComponent adds the number text to the shape's Children. The
    /// text is fixed in place, read-only, 40x40 and in Arial.
    /// </summary>
    private void LoadPill<T>(object sender) where T : FixedShapeComponent
    {
        FixedShapeComponent shapeComponent = null;
        TextComponent textComponent = null;

        ExecuteInDragMode((from, list, to, canvas) =>
            {
                if (list is not null || to is not null)
                    return;

                shapeComponent = typeof(T) == typeof(RectangleComponent)
                    ? LoadRectangleComponent(canvas, false, 40, 40, false)
                    : LoadEllipseComponent(canvas, false, 40, 40, false);

                shapeComponent.IsPill = true;
                _lastHoveredComponent = shapeComponent;

                textComponent = LoadTextComponent(shapeComponent.InnerCanvas, false);
                shapeComponent.PillTextComponent = textComponent;

                textComponent.RemoveResize();
                textComponent.RemoveMovement();
                textComponent.ReadOnly = true;
                textComponent.SetWidth(40);
                textComponent.SetHeight(40);
                textComponent.UpdateFont(new FontFamily("Arial"));

                // Numbers are counted per exact pill type, so rectangle and ellipse pills number
                // separately. A pill whose read-only child text doesn't parse counts as 0.
                // Rectangle pills numbered 1, 2 and 5 make the next one 6.
                var max = BaseComponent.AllComponents.Where(x =>
                {
                    if (x.GetType() == typeof(T))
                    {
                        var shape = x as FixedShapeComponent;

                        return shape is not null && shape.IsPill;
                    }

                    return false;
                }).Max(x =>
                {
                    var numberText = x.Children.Find(child =>
                    {
                        var text = child as TextComponent;

                        return text is not null && text.ReadOnly;
                    }) as TextComponent;

                    if (numberText is not null && int.TryParse(numberText.GetText(), out var n))
                        return n;

                    return 0;
                });

                max++;
                textComponent.UpdateText(max.ToString());

                // The number is centred inside the shape, and the shape is then centred on the
                // press point.
                textComponent.UpdatePositionToCenter();
                shapeComponent.UpdateCenterPosition(from.X, from.Y);
            }
            , null, (Button)sender);
    }

    /// <summary>
    /// Solid or stroke-only is decided by the clicked button's Name containing "Solid", which is a
    /// case-sensitive match.
    /// </summary>
    private bool IsSolidButtonClicked(object sender)
    {
        return ((Button)sender).Name.Contains("Solid");
    }

    private void ButtonClear_OnClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("This will delete everything on canvas. Are you sure to continue?", "SnapInker",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            // Each pass removes the first component that is not the watermark, until only one
            // component remains.
            while (BaseComponent.AllComponents.Count > 1)
            {
                var comp = BaseComponent.AllComponents.FirstOrDefault(x => x is not WatermarkComponent);
                comp?.RemoveComponent(true);
            }
        }
    }

    /// <summary>
    /// Typing a custom width resizes straight away; ResizeBackground clamps the value and rewrites
    /// the box.
    /// </summary>
    private void CustomWidth_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        ResizeBackground();
    }

    private void CustomHeight_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        ResizeBackground();
    }

    private void ButtonAutoSize_OnClick(object sender, RoutedEventArgs e)
    {
        AutoSizeBackground();
    }

    /// <summary>
    /// ValueChanged can fire while InitializeComponent is still creating elements, before
    /// RenderGrid exists.
    /// </summary>
    private void SliderZoom_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (RenderGrid == null)
            return;

        RenderGrid.LayoutTransform = new ScaleTransform(SliderZoom.Value, SliderZoom.Value);
    }

    /// <summary>
    /// Zoom changes only with Ctrl held, by a fixed 0.1 per wheel event whatever the size of Delta.
    /// </summary>
    private void UIElement_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
            return;

        if (e.Delta > 0)
            SliderZoom.Value += 0.1;
        else
            SliderZoom.Value -= 0.1;
    }

    /// <summary>
    /// Centres each selected component on its own; the watermark is excluded.
    /// </summary>
    private void ButtonAlignCenter_OnClick(object sender, RoutedEventArgs e)
    {
        foreach (var comp in BaseComponent.AllComponents.Where(x => x is not WatermarkComponent && x.IsSelected))
            comp.UpdatePositionToCenter();
    }

    private void LabelWidth_OnMouseMove(object sender, MouseEventArgs e)
    {
    }

    /// <summary>
    /// Shared by the width and height label drags, and holds the last horizontal pointer position.
    /// </summary>
    double _lastDragX;
    /// <summary>
    /// Adds 150 to each dimension, which matches the 75-unit margin CenterAlignContents leaves on
    /// both sides.
    /// </summary>
    const int AutoSizeOffset = 150;

    /// <summary>
    /// Starts a width drag; MainWindow_OnMouseMove does the changes and MainWindow_OnMouseUp ends
    /// it.
    /// </summary>
    private void LabelWidth_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        _draggedSizeLabel = LabelWidth;
        _lastDragX = e.GetPosition(LabelWidth).X;
    }

    private void LabelWidth_OnMouseUp(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// While a size label is dragged, every mouse move changes the value by exactly 1, whatever the
    /// distance. Moving right increases it and moving left decreases it, and horizontal movement
    /// also drives the height. Each change raises TextChanged and so ResizeBackground, and the
    /// contents are then centred again.
    /// </summary>
    private void MainWindow_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && _draggedSizeLabel is not null)
        {
            if (_draggedSizeLabel == LabelWidth)
            {
                var pos = e.GetPosition(LabelWidth);
                if (pos.X > _lastDragX)
                    CustomWidth.Text = (int.Parse(CustomWidth.Text) + 1).ToString();
                else if (pos.X < _lastDragX)
                    CustomWidth.Text = (int.Parse(CustomWidth.Text) - 1).ToString();

                _lastDragX = pos.X;
            }

            if (_draggedSizeLabel == LabelHeight)
            {
                var pos = e.GetPosition(LabelHeight);
                if (pos.X > _lastDragX)
                    CustomHeight.Text = (int.Parse(CustomHeight.Text) + 1).ToString();
                else if (pos.X < _lastDragX)
                    CustomHeight.Text = (int.Parse(CustomHeight.Text) - 1).ToString();

                _lastDragX = pos.X;
            }

            CenterAlignContents();
        }
    }

    /// <summary>
    /// Releasing the button anywhere on the window ends a label drag.
    /// </summary>
    private void MainWindow_OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        _draggedSizeLabel = null;
    }

    private Label _draggedSizeLabel;

    /// <summary>
    /// Starts a height drag, measured by horizontal movement like the width drag.
    /// </summary>
    private void LabelHeight_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        _draggedSizeLabel = LabelHeight;
        _lastDragX = e.GetPosition(LabelHeight).X;
    }

    /// <summary>
    /// A value type, so list entries change only by storing a new copy, as ResizeBackground does.
    /// </summary>
    public struct OutputSize
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public string Name { get; set; }

        public OutputSize(int width, int height, string name)
        {
            this.Width = width;
            this.Height = height;
            this.Name = name;
        }

        /// <summary>
        /// A scale of 0 returns the size unchanged. Otherwise the size is multiplied by 1 - scale
        /// and truncated; 1080x810 at 0.5 gives 540x405.
        /// </summary>
        public OutputSize GetScaled(double scaleFactor)
        {
            if (scaleFactor == 0)
                return this;

            scaleFactor = 1 - scaleFactor;

            return new OutputSize((int)(Width * scaleFactor), (int)(Height * scaleFactor), Name);
        }

        /// <summary>
        /// Returns a copy with only the width changed; the struct itself is left as it was.
        /// </summary>
        public OutputSize WithNewWidth(int width)
        {
            return new OutputSize(width, Height, Name);
        }
        /// <summary>
        /// Returns a copy with only the height changed.
        /// </summary>
        public OutputSize WithNewHeight(int height)
        {
            return new OutputSize(Width, height, Name);
        }
    }
}
