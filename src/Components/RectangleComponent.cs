/*
 * Draws a rectangle marker through FixedShapeComponent, giving the base a new Rectangle whose
 * corners UpdateRadius then rounds and records, at construction and on any later call.
 */
using System.Windows.Controls;
using System.Windows.Shapes;

namespace WinSnapper.Components
{
    /// <summary>
    /// A rectangle marker whose corners take CornerRadius.
    /// </summary>
    public class RectangleComponent : FixedShapeComponent
    {
        public double CornerRadius { get; private set; }

        public RectangleComponent(Canvas canvas, bool strokeOnly, double radius, double width = 200d,
            double height = 100d, bool showHandles = true)
            : base(new Rectangle(), canvas, width, height, strokeOnly, showHandles)
        {
            UpdateRadius(radius);
        }

        public void UpdateRadius(double radius)
        {
            CornerRadius = radius;
            var rectangle = (Rectangle)Shape;
            // Both radii get the same value, so each corner is a quarter circle.
            rectangle.RadiusX = radius;
            rectangle.RadiusY = radius;
        }
    }
}
