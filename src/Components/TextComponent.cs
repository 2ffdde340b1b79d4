/*
 * Shows one text as a TextBlock inside a Viewbox inside a Border, laid on an inner canvas that
 * becomes the content control's content. After each layout pass the border takes the content
 * control's actual size, so the Viewbox scales the text with the component. Each Update method
 * records its value in the matching property and applies it to the text block or border, and
 * GetText reads the text back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WinSnapper.Components
{
    /// <summary>
    /// One text on the canvas. The text is scaled to fill the component, so resizing the component
    /// sizes the text, and it stays centred in it.
    /// </summary>
    public class TextComponent : BaseComponent
    {
        private Border _border;
        private TextBlock _textBlock;

        public override Canvas InnerCanvas { get; set; }

        public double Shadow { get; private set; }
        public double ShadowOpacity { get; private set; }
        public bool Bold { get; private set; }
        public bool Italic { get; private set; }
        public bool Underline { get; private set; }
        public FontFamily FontFamily { get; private set; }
        public Brush Color { get; private set; }
        public Brush Background { get; private set; }

        /// <summary>
        /// Set on a pill's number, whose text the user does not edit.
        /// </summary>
        public bool ReadOnly { get; set; }

        public TextComponent(Canvas canvas)
            : base(canvas, 200, 50)
        {
            Init();
        }

        private void Init()
        {
            // The shadow starts with zero opacity and blur, so none shows until UpdateShadow sets
            // them.
            _textBlock = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                Effect = new DropShadowEffect
                {
                    Opacity = 0d,
                    BlurRadius = 0d
                }
            };

            // The border takes no mouse input, so clicks and drags pass to what lies beneath it.
            _border = new Border
            {
                IsHitTestVisible = false,
                Child = new Viewbox { Child = _textBlock }
            };

            var innerCanvas = new Canvas();
            InnerCanvas = innerCanvas;

            innerCanvas.Children.Add(_border);
            _contentControl.Content = innerCanvas;

            UpdatePositionToCenter();

            // The template parts exist from here on, so a pill can remove its number's handles at
            // once.
            _contentControl.ApplyTemplate();

            // Resizing the component from 200 by 50 to 400 by 100 makes the border 400 by 100, and
            // the Viewbox draws the text twice as large.
            _contentControl.LayoutUpdated += ((sender, args) =>
            {
                _border.Width = _contentControl.ActualWidth;
                _border.Height = _contentControl.ActualHeight;
            });
        }

        public void UpdateText(string text)
        {
            _textBlock.Text = text;
        }

        public string GetText()
        {
            return _textBlock.Text;
        }

        public void UpdateShadow(double opacity, double blur)
        {
            ShadowOpacity = opacity;
            Shadow = blur;
            // The cast holds because Init gave the text block a DropShadowEffect, which is changed
            // in place rather than replaced.
            var effect = (DropShadowEffect)_textBlock.Effect;
            effect.Opacity = opacity;
            effect.BlurRadius = blur;
        }

        public void UpdateBold(bool bold)
        {
            Bold = bold;
            _textBlock.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
        }

        public void UpdateItalic(bool italic)
        {
            Italic = italic;
            _textBlock.FontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
        }

        public void UpdateUnderline(bool underline)
        {
            Underline = underline;
            // Null clears the decorations, so turning underline off leaves the text plain.
            _textBlock.TextDecorations = underline ? TextDecorations.Underline : null;
        }

        public void UpdateFont(FontFamily fontFamily)
        {
            FontFamily = fontFamily;
            _textBlock.FontFamily = fontFamily;
        }

        public void UpdateColor(Brush color)
        {
            Color = color;
            _textBlock.Foreground = color;
        }

        public void UpdateBackground(Brush background)
        {
            Background = background;
            // The background is set on the border, so it fills the whole component, not only the
            // text.
            _border.Background = background;
        }
    }
}
