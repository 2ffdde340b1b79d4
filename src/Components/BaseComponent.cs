/*
 * Wraps each canvas item in a WPF ContentControl that carries selection, position, size,
 * transforms, a context menu and, when handles are shown, a designer template with move and resize
 * parts. Every constructed component joins the static AllComponents list, which DeselectAll,
 * LockAllMovement and the static GetBoundingRectangle walk, and RemoveComponent takes it out again
 * and detaches it from its canvas and from any parent's Children. Children holds components placed
 * on this component's InnerCanvas; removal and Clone recurse through it. Clone rebuilds a
 * component by its concrete type through the App.MainWin loaders, then copies transforms, rendered
 * size and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace WinSnapper.Components
{
    public abstract class BaseComponent
    {
        /// <summary>
        /// Shared by every instance: the constructor appends each new component, and only
        /// RemoveComponent takes one out, so a component never removed stays here and keeps taking
        /// part in deselection and bounding.
        /// </summary>
        public static List<BaseComponent> AllComponents = new List<BaseComponent>();

        /// <summary>
        /// Components nested on this component's InnerCanvas. Entries may be null when Clone could
        /// not copy a child.
        /// </summary>
        public List<BaseComponent> Children { get; } = new List<BaseComponent>();

        public delegate void OnSelectedHandler(object sender);

        public event OnSelectedHandler OnSelected;

        public delegate void MouseHandler(object sender);

        public event MouseHandler MouseEnter;

        public event MouseHandler MouseLeave;

        public delegate bool BeforeRemoveHandler(object sender);

        /// <summary>
        /// Returning false vetoes the whole removal, children included. With several subscribers,
        /// C# uses the return value of the last handler invoked.
        /// </summary>
        public event BeforeRemoveHandler BeforeRemove;

        public object Tag { get; set; }

        /// <summary>
        /// Set once by the constructor; SetWidth and SetHeight change only the control, so this
        /// keeps the size the component was created with.
        /// </summary>
        public double Width { get; protected set; }

        public double Height { get; protected set; }

        public Canvas Canvas { get; private set; }

        public bool ShowHandles { get; private set; }

        /// <summary>
        /// Holds the last value passed through UpdatePosition or UpdateCenterPosition; GetRenderedX
        /// and GetRenderedY read the canvas instead.
        /// </summary>
        public double PosX { get; private set; }

        public double PosY { get; private set; }

        public abstract Canvas InnerCanvas { get; set; }

        /// <summary>
        /// Once set, the move part stays hidden even when LockMovement(false) is called.
        /// </summary>
        private bool _removeMovement = false;

        /// <summary>
        /// Once set, the resize part stays hidden even when LockResize(false) is called.
        /// </summary>
        private bool _removeResize = false;

        protected ContentControl _contentControl { get; }

        /// <summary>
        /// Order matters: handlers are wired and Canvas and ShowHandles are assigned before Init
        /// reads them, and the instance joins AllComponents only after Init has run.
        /// </summary>
        protected BaseComponent(Canvas canvas, double width, double height, bool showHandles = true)
        {
            _contentControl = new ContentControl()
            {
                Width = width,
                Height = height,
                MinWidth = 10,
                MinHeight = 20,
                IsHitTestVisible = true,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };

            if (showHandles)
            {
                // FindResource throws when the key is missing. Without handles no template is set,
                // so LockMovement and LockResize find no parts and do nothing.
                _contentControl.Template = (ControlTemplate)Application.Current.FindResource("DesignerItemTemplate");
            }

            _contentControl.PreviewMouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs args)
            {
                // DeselectAll also clears this control, so the toggle below reads false and sets
                // true: a click always leaves this component as the only selected one.
                DeselectAll();
                Selector.SetIsSelected(_contentControl, !Selector.GetIsSelected(_contentControl));

                // The sender here is the component, while RaiseOnSelectEvent passes the
                // ContentControl, so handlers receive either type.
                if (OnSelected != null)
                {
                    OnSelected(this);
                }
            };

            _contentControl.MouseEnter += delegate (object sender, MouseEventArgs args)
            {
                if (MouseEnter != null)
                {
                    MouseEnter(this);
                }
            };

            _contentControl.MouseLeave += delegate (object sender, MouseEventArgs args)
            {
                if (MouseLeave != null)
                {
                    MouseLeave(this);
                }
            };

            Width = width;
            Height = height;
            ShowHandles = showHandles;
            Canvas = canvas;

            Init();

            // Added after Init, so the DeselectAll inside Init does not touch this new component.
            AllComponents.Add(this);
        }

        /// <summary>
        /// Clears the selection flag on the control of every registered component; it raises no
        /// events.
        /// </summary>
        public static void DeselectAll()
        {
            foreach (var item in AllComponents)
            {
                Selector.SetIsSelected(item._contentControl, false);
            }
        }

        public bool IsSelected
        {
            get
            {
                return Selector.GetIsSelected(_contentControl);
            }
        }

        /// <summary>
        /// Raises OnSelected only while this component is selected, passing the ContentControl as
        /// sender.
        /// </summary>
        public void RaiseOnSelectEvent()
        {
            if (OnSelected != null && IsSelected)
            {
                OnSelected(_contentControl);
            }
        }

        private void Init()
        {
            DeselectAll();
            // A new component starts selected only when it shows handles; either way every earlier
            // component is deselected.
            Selector.SetIsSelected(_contentControl, ShowHandles);

            Canvas.SetLeft(_contentControl, 0);
            Canvas.SetTop(_contentControl, 0);

            _contentControl.ContextMenu = new ContextMenu();

            // LayoutUpdated fires on every layout pass anywhere in the tree, so the watermark
            // position is recomputed often; App.MainWin must already be set by then.
            _contentControl.LayoutUpdated += delegate (object sender, EventArgs args)
            {
                App.MainWin.UpdateWatermarkPosition();
            };

            // A watermark gets a single menu entry and none of the ordering, duplicate or delete
            // entries.
            if (this is not WatermarkComponent)
            {
                _contentControl.ContextMenu.Items.Add(new MenuItem
                {
                    Header = "Bring to Front",
                    Command = new RelayCommand(o =>
                    {
                        // Each use moves the z-index by one. For example, with every sibling at 0,
                        // one Bring to Front gives 1, which draws above them; WPF orders equal
                        // z-indexes by their position in the panel's children.
                        int zIndex = Panel.GetZIndex(_contentControl);
                        zIndex++;
                        Panel.SetZIndex(_contentControl, zIndex);
                    })
                });

                _contentControl.ContextMenu.Items.Add(new MenuItem
                {
                    Header = "Send to Back",
                    Command = new RelayCommand(o =>
                    {
                        // Send to Back can go negative: from 0, one use gives -1, which draws
                        // below siblings still at 0.
                        int zIndex = Panel.GetZIndex(_contentControl);
                        zIndex--;
                        Panel.SetZIndex(_contentControl, zIndex);
                    })
                });

                _contentControl.ContextMenu.Items.Add(new Separator());

                _contentControl.ContextMenu.Items.Add(new MenuItem
                {
                    Header = "Duplicate",
                    Command = new RelayCommand(o =>
                    {
                        // The copy is not offset, so it lands exactly on the original. Clone also
                        // selects the original. A copy on a parent's inner canvas joins that
                        // parent's children, as the original did.
                        var copy = Clone(this, Canvas);
                        if (copy is not null)
                            AllComponents.FirstOrDefault(x => x.Children.Contains(this))?.Children.Add(copy);
                    })
                });

                _contentControl.ContextMenu.Items.Add(new Separator());

                _contentControl.ContextMenu.Items.Add(new MenuItem
                {
                    Header = "Delete",
                    Command = new RelayCommand(o =>
                    {
                        RemoveComponent();
                    })
                });
            }
            else
            {
                _contentControl.ContextMenu.Items.Add(new MenuItem
                {
                    Header = "Remove Watermark",
                    Command = new RelayCommand(o =>
                    {
                        // Only a message is shown; nothing is removed.
                        MessageBox.Show("Please buy a license to remove watermark");
                    })
                });
            }

            // The control is put on the canvas last, once the menu and handlers are in place.
            Canvas.Children.Add(_contentControl);
        }

        /// <summary>
        /// Steps in order: confirmation unless noWarning, the BeforeRemove veto, removal of
        /// children, then emptying the content, leaving AllComponents, leaving the canvas and
        /// leaving any parent's Children.
        /// </summary>
        public void RemoveComponent(bool noWarning = false)
        {
            if (noWarning == false)
            {
                // No is the default button; answering No returns with nothing changed.
                if (MessageBox.Show("The action will delete selected component and any child component?", "SnapInker", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // Children are removed only when at least one handler is subscribed and agrees; with
            // no subscriber the loop is skipped.
            if (BeforeRemove != null)
            {
                if (BeforeRemove(this) == false)
                {
                    return;
                }

                // Index 0 is taken each time because the list shrinks. Children are removed
                // without a further prompt, and each removed child takes itself out of this list.
                // A child that Clone could not copy, such as a free line, is null and is taken out
                // here.
                while (Children.Any())
                {
                    var child = Children[0];
                    child?.RemoveComponent(noWarning: true);
                    // Removing here also ends the loop when a child's own BeforeRemove vetoes it:
                    // that child stays on its canvas and in AllComponents but leaves this list.
                    Children.Remove(child);
                }
            }

            _contentControl.Content = null;
            AllComponents.Remove(this);
            Canvas.Children.Remove(_contentControl);

            // A deleted child leaves its parent's list, so a later Duplicate of the parent
            // doesn't bring it back.
            foreach (var component in AllComponents)
                component.Children.Remove(this);
        }

        /// <summary>
        /// Uses the canvas's ActualWidth and ActualHeight, which are 0 before its first layout
        /// pass, giving negative offsets. Example: canvas 800 by 600 with a 200 by 100 control
        /// gives (300, 250).
        /// </summary>
        public void UpdatePositionToCenter()
        {
            double canvasWidth = Canvas.ActualWidth;
            double canvasHeight = Canvas.ActualHeight;

            double posX = (canvasWidth - _contentControl.Width) / 2;
            double posY = (canvasHeight - _contentControl.Height) / 2;

            UpdatePosition(posX, posY);
        }

        /// <summary>
        /// Stores the top-left corner and applies it through Canvas.Left and Canvas.Top on the
        /// component's own canvas.
        /// </summary>
        public void UpdatePosition(double posX, double posY)
        {
            PosX = posX;
            PosY = posY;

            Canvas.SetLeft(_contentControl, posX);
            Canvas.SetTop(_contentControl, posY);
        }

        /// <summary>
        /// Converts a centre point into a top-left corner using the control's Width and Height.
        /// Example: centre (400, 300) with a 200 by 100 control gives (300, 250).
        /// </summary>
        public void UpdateCenterPosition(double posX, double posY)
        {
            PosX = posX - (_contentControl.Width / 2);
            PosY = posY - (_contentControl.Height / 2);

            Canvas.SetLeft(_contentControl, PosX);
            Canvas.SetTop(_contentControl, PosY);
        }

        /// <summary>
        /// Forces a synchronous layout pass so ActualWidth and ActualHeight reflect recent changes.
        /// </summary>
        public void UpdateLayout()
        {
            _contentControl.UpdateLayout();
        }

        /// <summary>
        /// The origin is relative to the control's size: (0, 0) is the top-left corner and (0.5,
        /// 0.5) is the centre used by Rotate.
        /// </summary>
        public void UpdateTransformOrigin(Point origin)
        {
            _contentControl.RenderTransformOrigin = origin;
        }

        public void ResetTransformOrigin()
        {
            _contentControl.RenderTransformOrigin = new Point(0.5, 0.5);
        }

        /// <summary>
        /// Init sets Canvas.Left to 0, so this returns a number from construction on. Values are
        /// relative to the component's own canvas.
        /// </summary>
        public double GetRenderedX()
        {
            return Canvas.GetLeft(_contentControl);
        }

        public double GetRenderedY()
        {
            return Canvas.GetTop(_contentControl);
        }

        /// <summary>
        /// ActualWidth is 0 until the control has been measured and arranged.
        /// </summary>
        public double GetRenderedWidth()
        {
            return _contentControl.ActualWidth;
        }

        public double GetRenderedHeight()
        {
            return _contentControl.ActualHeight;
        }

        /// <summary>
        /// Exposes the ContentControl for callers that need the visual itself.
        /// </summary>
        public UIElement GetBoundingElement()
        {
            return _contentControl;
        }

        public void SetWidth(double width)
        {
            _contentControl.Width = width;
        }

        public void SetHeight(double height)
        {
            _contentControl.Height = height;
        }

        /// <summary>
        /// The casts truncate toward zero, so 10.7 becomes 10 and -3.5 becomes -3. Render
        /// transforms are ignored, so a rotated component reports its unrotated box.
        /// </summary>
        public System.Drawing.Rectangle GetBoundingRectangle()
        {
            int x = (int)GetRenderedX();
            int y = (int)GetRenderedY();
            int w = (int)GetRenderedWidth();
            int h = (int)GetRenderedHeight();

            return new System.Drawing.Rectangle(x, y, w, h);
        }

        /// <summary>
        /// An existing RotateTransform is reused; any other render transform, such as a
        /// ScaleTransform, is replaced and lost.
        /// </summary>
        public void Rotate(double angle)
        {
            RotateTransform rotate = _contentControl.RenderTransform as RotateTransform;

            if (rotate == null)
            {
                rotate = new RotateTransform();
            }

            rotate.Angle = angle;
            _contentControl.RenderTransform = rotate;
        }

        public void LockMovement(bool lockValue = true)
        {
            // FindName returns null when there is no template or it has not been applied yet, and
            // then nothing changes. Hidden keeps the part's layout space.
            MoveThumb moveThumb = (MoveThumb)_contentControl.Template?.FindName("MoveThumbTemplate", _contentControl);
            if (moveThumb != null)
            {
                moveThumb.Visibility = (_removeMovement || lockValue) ? Visibility.Hidden : Visibility.Visible;
            }
        }

        /// <summary>
        /// Permanent: after this, no LockMovement call can show the move part again.
        /// </summary>
        public void RemoveMovement()
        {
            _removeMovement = true;
            LockMovement(true);
        }

        /// <summary>
        /// Locking also deselects the component, and unlocking does not select it again.
        /// </summary>
        public void LockResize(bool lockValue = true)
        {
            Control resizeDecorator = (Control)_contentControl.Template?.FindName("ResizeDecoratorTemplate", _contentControl);

            if (lockValue || _removeResize)
            {
                Selector.SetIsSelected(_contentControl, false);
                if (resizeDecorator != null)
                {
                    resizeDecorator.Visibility = Visibility.Hidden;
                }
            }
            else if (resizeDecorator != null)
            {
                resizeDecorator.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Permanent: after this, no LockResize call can show the resize part again.
        /// </summary>
        public void RemoveResize()
        {
            _removeResize = true;
            LockResize(true);
        }

        /// <summary>
        /// Watermarks are skipped, so their move part keeps whatever state it had.
        /// </summary>
        public static void LockAllMovement(bool lockValue)
        {
            foreach (var item in AllComponents.Where(x => x is not WatermarkComponent))
            {
                item.LockMovement(lockValue);
            }
        }

        /// <summary>
        /// Returns null when no component matches. Example: (0,0,100,50) joined with (80,20,40,60)
        /// gives (0,0,120,80). Children report coordinates on their parent's InnerCanvas, not on
        /// the outer canvas.
        /// </summary>
        public static System.Drawing.Rectangle? GetBoundingRectangle(bool selectedOnly = false)
        {
            System.Drawing.Rectangle? rect = null;
            foreach (var item in AllComponents.Where(x => (x is not WatermarkComponent) && (selectedOnly == false || x.IsSelected)))
            {
                System.Drawing.Rectangle b = item.GetBoundingRectangle();
                rect = rect.HasValue ? System.Drawing.Rectangle.Union(rect.Value, b) : b;
            }

            return rect;
        }

        /// <summary>
        /// Sets the flag alone: other components stay selected and OnSelected is not raised.
        /// </summary>
        public void Select()
        {
            Selector.SetIsSelected(_contentControl, true);
        }

        /// <summary>
        /// Known transform types are rebuilt from their values and a TransformGroup is deep-cloned;
        /// any other type comes back as the same shared instance, and null comes back as null.
        /// </summary>
        public static Transform Clone(Transform transform)
        {
            RotateTransform rotate = transform as RotateTransform;
            if (rotate != null)
            {
                return new RotateTransform(rotate.Angle, rotate.CenterX, rotate.CenterY);
            }

            ScaleTransform scale = transform as ScaleTransform;
            if (scale != null)
            {
                return new ScaleTransform(scale.ScaleX, scale.ScaleY, scale.CenterX, scale.CenterY);
            }

            MatrixTransform matrix = transform as MatrixTransform;
            if (matrix != null)
            {
                return new MatrixTransform(matrix.Matrix);
            }

            TranslateTransform translate = transform as TranslateTransform;
            if (translate != null)
            {
                return new TranslateTransform(translate.X, translate.Y);
            }

            SkewTransform skew = transform as SkewTransform;
            if (skew != null)
            {
                return new SkewTransform(skew.AngleX, skew.AngleY, skew.CenterX, skew.CenterY);
            }

            TransformGroup group = transform as TransformGroup;
            if (group != null)
            {
                return group.Clone();
            }

            return transform;
        }

        /// <summary>
        /// Dispatches on the concrete type and returns null for any other type, such as a
        /// watermark, and for the null that a copied free line leaves among a copy's children.
        /// Child copies go onto the new block's InnerCanvas.
        /// </summary>
        public static BaseComponent Clone(BaseComponent component, Canvas canvas, BaseComponent parent = null)
        {
            component?.Select();

            if (component is TextComponent oText)
            {
                // Rotation and layout transforms are copied before size and position; the copy
                // takes the original's rendered size, not its construction size.
                var textComponent = App.MainWin.LoadTextComponent(canvas, true);
                textComponent._contentControl.RenderTransform = Clone(oText._contentControl.RenderTransform);
                textComponent._contentControl.RenderTransformOrigin = oText._contentControl.RenderTransformOrigin;
                textComponent._contentControl.LayoutTransform = Clone(oText._contentControl.LayoutTransform);
                textComponent.UpdateText(oText.GetText());
                textComponent.SetWidth(oText.GetRenderedWidth());
                textComponent.SetHeight(oText.GetRenderedHeight());
                textComponent.UpdatePosition(oText.GetRenderedX(), oText.GetRenderedY());

                return textComponent;
            }
            else if (component is RectangleComponent oRectangle)
            {
                // The loader receives the original's construction-time Width and Height; SetWidth
                // and SetHeight then apply the current rendered size.
                var newRect = App.MainWin.LoadRectangleComponent(canvas, oRectangle.StrokeOnly, oRectangle.Width, oRectangle.Height, true);
                newRect._contentControl.RenderTransform = Clone(oRectangle._contentControl.RenderTransform);
                newRect._contentControl.RenderTransformOrigin = oRectangle._contentControl.RenderTransformOrigin;
                newRect._contentControl.LayoutTransform = Clone(oRectangle._contentControl.LayoutTransform);
                newRect.SetWidth(oRectangle.GetRenderedWidth());
                newRect.SetHeight(oRectangle.GetRenderedHeight());
                newRect.UpdatePosition(oRectangle.GetRenderedX(), oRectangle.GetRenderedY());

                if (oRectangle.Children.Any())
                {
                    foreach (var item in oRectangle.Children)
                    {
                        // Each child is copied onto the new block's InnerCanvas without a parent
                        // argument, so a child that Clone cannot copy adds a null entry.
                        newRect.Children.Add(Clone(item, newRect.InnerCanvas));
                    }
                }

                return newRect;
            }
            else if (component is EllipseComponent oEllipse)
            {
                var newEllipse = App.MainWin.LoadEllipseComponent(canvas, oEllipse.StrokeOnly, oEllipse.Width, oEllipse.Height, true);
                newEllipse._contentControl.RenderTransform = Clone(oEllipse._contentControl.RenderTransform);
                newEllipse._contentControl.RenderTransformOrigin = oEllipse._contentControl.RenderTransformOrigin;
                newEllipse._contentControl.LayoutTransform = Clone(oEllipse._contentControl.LayoutTransform);
                newEllipse.SetWidth(oEllipse.GetRenderedWidth());
                newEllipse.SetHeight(oEllipse.GetRenderedHeight());
                newEllipse.UpdatePosition(oEllipse.GetRenderedX(), oEllipse.GetRenderedY());

                if (oEllipse.Children.Any())
                {
                    foreach (var item in oEllipse.Children)
                    {
                        newEllipse.Children.Add(Clone(item, newEllipse.InnerCanvas));
                    }
                }

                return newEllipse;
            }
            else if (component is ArrowComponent oArrow)
            {
                var newArrow = App.MainWin.LoadArrowComponent(canvas, oArrow.StrokeOnly, oArrow.Width, oArrow.Height, true);
                newArrow._contentControl.RenderTransform = Clone(oArrow._contentControl.RenderTransform);
                newArrow._contentControl.RenderTransformOrigin = oArrow._contentControl.RenderTransformOrigin;
                newArrow._contentControl.LayoutTransform = Clone(oArrow._contentControl.LayoutTransform);
                newArrow.SetWidth(oArrow.GetRenderedWidth());
                newArrow.SetHeight(oArrow.GetRenderedHeight());
                newArrow.UpdatePosition(oArrow.GetRenderedX(), oArrow.GetRenderedY());

                if (oArrow.Children.Any())
                {
                    foreach (var item in oArrow.Children)
                    {
                        newArrow.Children.Add(Clone(item, newArrow.InnerCanvas));
                    }
                }

                return newArrow;
            }
            else if (component is ImageComponent oImage)
            {
                // This loader takes no canvas, so the canvas argument goes unused for images.
                var newImage = App.MainWin.LoadImageComponent(oImage.BitmapSource);
                newImage._contentControl.RenderTransform = Clone(oImage._contentControl.RenderTransform);
                newImage._contentControl.RenderTransformOrigin = oImage._contentControl.RenderTransformOrigin;
                newImage._contentControl.LayoutTransform = Clone(oImage._contentControl.LayoutTransform);
                newImage.SetWidth(oImage.GetRenderedWidth());
                newImage.SetHeight(oImage.GetRenderedHeight());
                // The scale is carried over separately through GetScaleTransform on both the
                // original and the copy.
                newImage.GetScaleTransform().ScaleX = oImage.GetScaleTransform().ScaleX;
                newImage.GetScaleTransform().ScaleY = oImage.GetScaleTransform().ScaleY;
                newImage.UpdatePosition(oImage.GetRenderedX(), oImage.GetRenderedY());

                if (oImage.Children.Any())
                {
                    foreach (var item in oImage.Children)
                    {
                        // Passing the new image as parent makes copied conceal children belong to
                        // the copy instead of the original.
                        newImage.Children.Add(Clone(item, newImage.InnerCanvas, newImage));
                    }
                }

                return newImage;
            }
            else if (component is ConcealComponent oConceal)
            {
                // Without a parent, the copy keeps the original's image; with a parent that is not
                // an ImageComponent, the cast gives null. The size is truncated to whole units,
                // and transforms are not copied.
                var newConceal = ConcealComponent.New(canvas, oConceal.BitmapSource, parent == null ? oConceal.ImageComponent : parent as ImageComponent, (int)oConceal._contentControl.ActualWidth, (int)oConceal._contentControl.ActualHeight);
                
                newConceal.UpdatePosition(oConceal.GetRenderedX(), oConceal.GetRenderedY());

                return newConceal;
            }

            return null;
        }

    }
}
