/*
 * Draws a freehand red polyline. Points are given in the drawing canvas's coordinates, and each
 * SetPoints call translates them into the inner canvas, so the control can start at zero size
 * while the line is drawn. FinalizeLine then measures the bounds of the points and sizes the inner
 * canvas and control to them. When a bound is negative, it moves both the polyline and the control
 * so the line stays where it was drawn.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WinSnapper.Helpers;

namespace WinSnapper.Components
{
    public class FreeLineComponent : BaseComponent
    {
        /// <summary>
        /// The canvas the points are expressed in; GetPoints translates from it into the inner
        /// canvas.
        /// </summary>
        private readonly Canvas _canvas;
        private Polyline _polyline;

        public Brush Stroke { get; private set; }
        public List<Point> Points { get; private set; }

        public override Canvas InnerCanvas { get; set; }

        public FreeLineComponent(
            Canvas canvas,
            bool showHandles = false)
            : base(canvas, 0, 0, showHandles)
        {
            _canvas = canvas;
            Init();
        }

        private void Init()
        {
            Stroke = Brushes.Red;
            _polyline = new Polyline
            {
                Stroke = Stroke,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeThickness = 4,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 1,
                    Opacity = 0.5d
                },
                IsHitTestVisible = false
            };

            var innerCanvas = new Canvas();
            InnerCanvas = innerCanvas;

            innerCanvas.Children.Add(_polyline);
            _contentControl.Content = innerCanvas;
            // Starts with an empty list, so Points is not null after construction.
            SetPoints(new List<Point>());

            CommonHelpers.AddToolMenus(this, _contentControl, source: null, innerCanvas: innerCanvas);
        }

        /// <summary>
        /// Replaces the list and rebuilds the polyline from it, translated into the inner canvas.
        /// </summary>
        public void SetPoints(List<Point> points)
        {
            Points = points;
            _polyline.Points = GetPoints();
            _polyline.UpdateLayout();
        }

        public PointCollection GetPoints()
        {
            // A null list becomes an empty one, which yields an empty collection.
            Points = Points ?? new List<Point>();
            var newPointCollection = Points.Select(x => _canvas.TranslatePoint(x, InnerCanvas)).ToList();
            if (!newPointCollection.Any())
            {
                return new PointCollection(0);
            }

            return new PointCollection(newPointCollection);
        }

        //also shifts content control.
        public void FinalizeLine()
        {
            // Needs at least one point, because Min and Max throw on an empty collection; these
            // points are already in inner-canvas coordinates.
            var p = GetPoints();
            var minX = p.Min(x => x.X);
            var minY = p.Min(x => x.Y);
            var maxX = p.Max(x => x.X);
            var maxY = p.Max(x => x.Y);

            //0 based line width for polyline
            var canvasWidth = minX < 0 ? (-minX) + maxX : maxX;
            // Example: minX -10 and maxX 90 give a width of 100; with minX 5 the width is 90,
            // since the inner canvas still starts at 0.
            var canvasHeight = minY < 0 ? (-minY) + maxY : maxY;

            if (minX < 0)
            {
                // Moving the polyline right by -minX and the control left by the same amount keeps
                // the line in place on screen while its leftmost point lands at 0.
                Canvas.SetLeft(_polyline, -minX);
                Canvas.SetLeft(_contentControl, GetRenderedX() + minX);
            }

            if (minY < 0)
            {
                Canvas.SetTop(_polyline, -minY);
                Canvas.SetTop(_contentControl, GetRenderedY() + minY);
            }

            // Width, Height and the Max sizes all match, so the control can't be laid out larger
            // than the line's bounds.
            InnerCanvas.Width = canvasWidth;
            InnerCanvas.Height = canvasHeight;

            _contentControl.Width = canvasWidth;
            _contentControl.Height = canvasHeight;

            _contentControl.MaxHeight = canvasHeight;
            _contentControl.MaxWidth = canvasWidth;

            _contentControl.UpdateLayout();
        }

        /// <summary>
        /// A null brush is ignored and the current stroke stays.
        /// </summary>
        public void UpdateColor(Brush strokeColor)
        {
            if (strokeColor != null)
            {
                Stroke = strokeColor;
                _polyline.Stroke = strokeColor;
                _polyline.UpdateLayout();
            }
        }
    }
}
