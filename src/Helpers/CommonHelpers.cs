/*
 * Provides geometry helpers for the direction and distance between two points, plus a builder that
 * prepends "Add ..." entries to a component's context menu. The builder records where the right
 * mouse button was last released, in innerCanvas coordinates. Each click handler creates a new
 * component on innerCanvas, moves it to that point and adds it to component.Children. Every entry
 * is inserted at index 0, so later insertions appear higher. For an ImageComponent the final order
 * is Add Shape, Add Text, Add Concealer, a separator, then any items the menu already had.
 */
using System;
using WinSnapper.Components;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace WinSnapper.Helpers;

public static class CommonHelpers
{
    /// <summary>
    /// Returns the direction from fromPoint to toPoint in degrees, clockwise from +X on screen
    /// where Y grows downward, but not reduced to one range. For example, (0,0) to (10,0) gives
    /// atan2(0,-10)=180, minus 180 = 0. (0,0) to (0,10) gives -90+180 = 90. (0,0) to (10,10) gives
    /// -135-180 = -315, the same direction as 45.
    /// </summary>
    public static double CalculateAngle(Point fromPoint, Point toPoint)
    {
        double xDiff = fromPoint.X - toPoint.X;

        double angle = Math.Atan2(fromPoint.Y - toPoint.Y, xDiff) * 180.0 / Math.PI;

        if (fromPoint.X < toPoint.X)
        {
            angle -= 180;
        }
        else if (fromPoint.X >= toPoint.X)
        {
            angle += 180;
        }

        return angle;
    }

    /// <summary>
    /// Euclidean distance, which is the same in either point order; (0,0) to (3,4) gives 5.
    /// </summary>
    public static double CalculateLength(Point fromPoint, Point toPoint)
    {
        return Math.Sqrt(Math.Pow(toPoint.X - fromPoint.X, 2) + Math.Pow(toPoint.Y - fromPoint.Y, 2));
    }

    public static void AddToolMenus(BaseComponent component, ContentControl contentControl, BitmapSource source, Canvas innerCanvas)
    {
        // An existing menu is kept, so the new entries go in front of its items instead of
        // replacing them.
        contentControl.ContextMenu = contentControl.ContextMenu ?? new ContextMenu();

        // Captured and shared by every click handler below. It stays (0,0) until a right button is
        // released over the control, so items added before then land at the canvas origin.
        var rightClickPos = new Point(0, 0);

        contentControl.MouseUp += (sender, args) =>
        {
            if (args.ChangedButton == MouseButton.Right)
            {
                // Measured against innerCanvas, the same canvas the new components are loaded
                // into, so UpdatePosition receives coordinates in that canvas.
                rightClickPos = args.GetPosition(innerCanvas);
            }
        };

        // Inserted first, so every later Insert(0, ...) places its entry above it and the
        // separator ends up between the new entries and the existing ones.
        contentControl.ContextMenu.Items.Insert(0, new Separator());

        if (component is ImageComponent imgComponent)
        {
            var addConcealerMenu = new MenuItem { Header = "Add Concealer" };
            addConcealerMenu.Click += (sender, args) =>
            {
                // The concealer is built from source over imgComponent and then moved to the last
                // right-click point.
                var concealComponent = ConcealComponent.New(innerCanvas, source, imgComponent, 200, 50, true);
                concealComponent.UpdatePosition(rightClickPos.X, rightClickPos.Y);
                component.Children.Add(concealComponent);
            };
            contentControl.ContextMenu.Items.Insert(0, addConcealerMenu);
        }

        if (component is ImageComponent or ShapeComponent or FixedShapeComponent)
        {
            var addTextMenu = new MenuItem { Header = "Add Text" };
            addTextMenu.Click += (sender, args) =>
            {
                // IsPill is read at click time, so a pill-shaped fixed shape still shows the
                // entry, but clicking it adds no text.
                if (component is FixedShapeComponent { IsPill: true })
                {
                    return;
                }

                var textComponent = App.MainWin.LoadTextComponent(innerCanvas, true);
                textComponent.UpdatePosition(rightClickPos.X, rightClickPos.Y);
                component.Children.Add(textComponent);
            };
            contentControl.ContextMenu.Items.Insert(0, addTextMenu);
        }

        if (component is ImageComponent)
        {
            // The submenu holds three pairs: arrow, rectangle and ellipse. In each pair the two
            // entries differ only in the second argument, true for the plain entry and false for
            // the "(Solid)" one, and separators sit between the pairs.
            var addShapeMenu = new MenuItem { Header = "Add Shape" };

            var addArrowMenu = new MenuItem { Header = "Arrow" };
            addShapeMenu.Items.Add(addArrowMenu);
            addArrowMenu.Click += (sender, args) =>
            {
                var shapeComponent = App.MainWin.LoadArrowComponent(innerCanvas, true, 200, 20, true);
                shapeComponent.UpdatePosition(rightClickPos.X, rightClickPos.Y);
                component.Children.Add(shapeComponent);
            };

            var addSolidArrowMenu = new MenuItem { Header = "Arrow (Solid)" };
            addShapeMenu.Items.Add(addSolidArrowMenu);
            addSolidArrowMenu.Click += (sender, args) =>
            {
                var shapeComponent = App.MainWin.LoadArrowComponent(innerCanvas, false, 200, 20, true);
                shapeComponent.UpdatePosition(rightClickPos.X, rightClickPos.Y);
                component.Children.Add(shapeComponent);
            };

            addShapeMenu.Items.Add(new Separator());

            var addRectangleMenu = new MenuItem { Header = "Rectangle" };
            addShapeMenu.Items.Add(addRectangleMenu);
            addRectangleMenu.Click += (sender, args) =>
            {
                var shapeComponent = App.MainWin.LoadRectangleComponent(innerCanvas, true, 200, 100, true);
                shapeComponent.UpdatePosition(rightClickPos.X, rightClickPos.Y);
                component.Children.Add(shapeComponent);
            };

            var addSolidRectangleMenu = new MenuItem { Header = "Rectangle (Solid)" };
            addShapeMenu.Items.Add(addSolidRectangleMenu);
            addSolidRectangleMenu.Click += (sender, args) =>
            {
                var shapeComponent = App.MainWin.LoadRectangleComponent(innerCanvas, false, 200, 100, true);
                shapeComponent.UpdatePosition(rightClickPos.X, rightClickPos.Y);
                component.Children.Add(shapeComponent);
            };

            addShapeMenu.Items.Add(new Separator());

            var addEllipseMenu = new MenuItem { Header = "Ellipse" };
            addShapeMenu.Items.Add(addEllipseMenu);
            addEllipseMenu.Click += (sender, args) =>
            {
                var shapeComponent = App.MainWin.LoadEllipseComponent(innerCanvas, true, 200, 100, true);
                shapeComponent.UpdatePosition(rightClickPos.X, rightClickPos.Y);
                component.Children.Add(shapeComponent);
            };

            var addSolidEllipseMenu = new MenuItem { Header = "Ellipse (Solid)" };
            addShapeMenu.Items.Add(addSolidEllipseMenu);
            addSolidEllipseMenu.Click += (sender, args) =>
            {
                var shapeComponent = App.MainWin.LoadEllipseComponent(innerCanvas, false, 200, 100, true);
                shapeComponent.UpdatePosition(rightClickPos.X, rightClickPos.Y);
                component.Children.Add(shapeComponent);
            };

            // Inserted last at index 0, so this submenu is the top entry of the context menu.
            contentControl.ContextMenu.Items.Insert(0, addShapeMenu);
        }
    }
}
