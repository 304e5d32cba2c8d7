/*
 * Draws the hint into the box's own background. Each time the text or the Placeholder changes, the
 * background is either replaced by a brush that draws the hint or reset to its usual value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvanex.Controls
{
    /// <summary>
    /// A TextBox that shows the grey Placeholder text while it is empty.
    /// </summary>
    public class PlaceholderTextBox : TextBox
    {
        /// <summary>
        /// The change callback redraws at once, so setting a placeholder on an empty box shows it
        /// without waiting for a text change.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(PlaceholderTextBox),
                new PropertyMetadata(string.Empty, (d, e) => ((PlaceholderTextBox)d).UpdatePlaceholder()));

        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdatePlaceholder();
        }

        private void UpdatePlaceholder()
        {
            if (string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(Placeholder))
            {
                var hint = new TextBlock { Text = Placeholder, Foreground = Brushes.Gray, Margin = new Thickness(2, 0, 0, 0) };
                // The brush is left-aligned and not stretched, so the hint sits where typed text
                // starts instead of filling the whole box.
                Background = new VisualBrush(hint) { AlignmentX = AlignmentX.Left, Stretch = Stretch.None };
            }
            else
            {
                // ClearValue drops only the local brush, so a styled or default background applies
                // again once there is text.
                ClearValue(BackgroundProperty);
            }
        }
    }
}
