/*
 * Ellipse case of FixedShapeComponent: it passes the base a new Ellipse, with a default size of
 * 200 by 200.
 */
using System.Windows.Controls;
using System.Windows.Shapes;

namespace WinSnapper.Components
{
    public class EllipseComponent : FixedShapeComponent
    {
        public EllipseComponent(Canvas canvas, bool strokeOnly, double width = 200d,
            double height = 200d, bool showHandles = true)
            : base(new Ellipse(), canvas, width, height, strokeOnly, showHandles)
        {
        }
    }
}
