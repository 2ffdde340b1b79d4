/*
 * Draws a single WPF Shape inside the component's content control. Init chooses the brushes, puts
 * the shape on an inner canvas that becomes the control's content, and adds a layout handler that
 * keeps the shape one pixel smaller than the control's actual size. When IsPill is set and a
 * PillTextComponent is attached, the same handler resizes that text to the shape and centres it.
 * UpdateColor later replaces either brush.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WinSnapper.Helpers;

namespace WinSnapper.Components
{
    public class FixedShapeComponent : BaseComponent
    {
        /// <summary>
        /// Set by the subclass constructor through the base call, for example to an Ellipse.
        /// </summary>
        protected Shape Shape;
        public Brush Stroke { get; private set; }
        public Brush Fill { get; private set; }
        public bool StrokeOnly { get; set; }

        public override Canvas InnerCanvas { get; set; }

        public bool IsPill { get; set; }
        public TextComponent PillTextComponent { get; set; }

        public FixedShapeComponent(
            Shape shape,
            Canvas canvas,
            double width,
            double height,
            bool strokeOnly,
            bool showHandles = true)
            : base(canvas, width, height, showHandles)
        {
            Shape = shape;
            StrokeOnly = strokeOnly;

            Init();
        }

        private void Init()
        {
            // StrokeOnly gives a red outline over a transparent fill; otherwise the shape gets a
            // red fill with a white outline.
            Stroke = StrokeOnly ? Brushes.Red : Brushes.White;
            Fill = StrokeOnly ? Brushes.Transparent : Brushes.Red;

            Shape.IsHitTestVisible = false;
            Shape.Fill = Fill;
            Shape.Stroke = Stroke;
            Shape.StrokeEndLineCap = PenLineCap.Round;
            Shape.StrokeThickness = 3;
            Shape.Effect = new DropShadowEffect
            {
                BlurRadius = 1,
                Opacity = 0.5d
            };

            Shape.Width = Width - 1;
            Shape.Height = Height - 1;
            _contentControl.Width = Width;
            _contentControl.Height = Height;
            _contentControl.UpdateLayout();

            var innerCanvas = new Canvas();
            InnerCanvas = innerCanvas;

            innerCanvas.Children.Add(Shape);
            _contentControl.Content = innerCanvas;

            UpdatePositionToCenter();

            _contentControl.LayoutUpdated += ((sender, args) =>
            {
                // The Math.Max clamp keeps the size at 0 when the control is 0 wide or tall, since
                // 0 - 1 would give -1.
                Shape.Height = Math.Max(0, _contentControl.ActualHeight - 1);
                Shape.Width = Math.Max(0, _contentControl.ActualWidth - 1);

                // Both conditions must hold; a pill with no text component only resizes the shape.
                if (IsPill)
                {
                    if (PillTextComponent != null)
                    {
                        PillTextComponent.SetWidth(Shape.Width);
                        PillTextComponent.SetHeight(Shape.Height);
                        PillTextComponent.UpdatePositionToCenter();
                        PillTextComponent.GetBoundingElement().InvalidateMeasure();
                        PillTextComponent.UpdateLayout();
                    }
                }

                Shape.UpdateLayout();
            });

            // No bitmap source is passed here, unlike in the image component.
            CommonHelpers.AddToolMenus(this, _contentControl, source: null, innerCanvas: innerCanvas);
        }

        /// <summary>
        /// A null argument leaves that brush unchanged, so one colour can be set without the other;
        /// the public properties and the shape stay in step.
        /// </summary>
        public void UpdateColor(Brush fillColor, Brush strokeColor)
        {
            if (fillColor != null)
            {
                Fill = fillColor;
                Shape.Fill = fillColor;
            }

            if (strokeColor != null)
            {
                Stroke = strokeColor;
                Shape.Stroke = strokeColor;
            }
        }
    }
}
