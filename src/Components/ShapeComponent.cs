using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WinSnapper.Helpers;

namespace WinSnapper.Components
{
    /// <summary>
    /// Draws the polygon of GetPoints in a resizable content control, with the colours, stroke and
    /// shadow of FixedShapeComponent. The points are read again whenever the control's size changes.
    /// </summary>
    public abstract class ShapeComponent : BaseComponent
    {
        private Polygon _polygon;
        private Size _pointsSize;

        public Brush Stroke { get; private set; }
        public Brush Fill { get; private set; }
        public bool StrokeOnly { get; set; }

        public override Canvas InnerCanvas { get; set; }

        protected ShapeComponent(Canvas canvas, bool strokeOnly, double width, double height, bool showHandles = true)
            : base(canvas, width, height, showHandles)
        {
            StrokeOnly = strokeOnly;

            Init();
        }

        public abstract PointCollection GetPoints();

        private void Init()
        {
            Stroke = StrokeOnly ? Brushes.Red : Brushes.White;
            Fill = StrokeOnly ? Brushes.Transparent : Brushes.Red;

            _polygon = new Polygon
            {
                IsHitTestVisible = false,
                Fill = Fill,
                Stroke = Stroke,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeThickness = 3,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 1,
                    Opacity = 0.5d
                }
            };

            var innerCanvas = new Canvas();
            InnerCanvas = innerCanvas;

            innerCanvas.Children.Add(_polygon);
            _contentControl.Content = innerCanvas;

            // A shape is drawn out from its start, so it turns about its left middle, where the
            // drag began.
            UpdateTransformOrigin(new Point(0, 0.5));
            UpdatePositionToCenter();

            _contentControl.LayoutUpdated += ((sender, args) =>
            {
                // New points lay the polygon out again, so they are set only when the size changed.
                var size = new Size(_contentControl.ActualWidth, _contentControl.ActualHeight);
                if (size != _pointsSize)
                {
                    _pointsSize = size;
                    _polygon.Points = GetPoints();
                }
            });

            CommonHelpers.AddToolMenus(this, _contentControl, source: null, innerCanvas: innerCanvas);
        }

        /// <summary>
        /// A null brush leaves that part's current colour unchanged.
        /// </summary>
        public void UpdateColor(Brush fillColor, Brush strokeColor)
        {
            if (fillColor != null)
            {
                Fill = fillColor;
                _polygon.Fill = fillColor;
            }

            if (strokeColor != null)
            {
                Stroke = strokeColor;
                _polygon.Stroke = strokeColor;
            }
        }
    }
}
