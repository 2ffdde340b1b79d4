/*
 * Builds a right-pointing arrow outline whose geometry is recomputed from the content control's
 * rendered size each time the points are requested, so it scales with the shape.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WinSnapper.Components
{
    public class ArrowComponent : ShapeComponent
    {
        public ArrowComponent(Canvas canvas, bool strokeOnly, double width = 200, double height = 50, bool showHandles = true)
            : base(canvas, strokeOnly, width, height, showHandles)
        {

        }

        public override PointCollection GetPoints()
        {
            var w = _contentControl.ActualWidth;
            var h = _contentControl.ActualHeight;
            var arrowWidth = _contentControl.ActualHeight / 8;
            // Shaft half-thickness is an eighth of the height and head length 0.6 of the smaller
            // side; for 200x50 that gives a shaft from y=18.75 to 31.25, head base near x=170 and
            // tip at (200,25).
            var tipSize = Math.Min(w, h) * 0.6;
            PointCollection points = new PointCollection { };

            points.Add(new System.Windows.Point(0, h / 2 - arrowWidth));

            points.Add(new System.Windows.Point(w - tipSize, h / 2 - arrowWidth * 2));
            points.Add(new System.Windows.Point(w - tipSize - 2, 0));

            points.Add(new System.Windows.Point(w, h / 2));

            points.Add(new System.Windows.Point(w - tipSize - 2, h));
            points.Add(new System.Windows.Point(w - tipSize, h / 2 + arrowWidth * 2));

            points.Add(new System.Windows.Point(0, h / 2 + arrowWidth));

            // Repeating the first point closes the polygon.
            points.Add(new System.Windows.Point(0, h / 2 - arrowWidth));
            return points;
        }
    }
}
