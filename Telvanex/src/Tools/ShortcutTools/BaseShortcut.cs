using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvanex.Tools.ShortcutTools
{
    public abstract class BaseShortcut
    {
        public abstract void IsShortcutEnabled(bool isEnabled);

        /// <summary>
        /// Creates a DockPanel with a black three pixel high canvas docked to the bottom.
        /// </summary>
        /// <returns>A dock panel.</returns>
        protected DockPanel CreateDockPanel()
        {
            // The border is added before any other child so that it takes the bottom dock. With
            // LastChildFill, the last child added fills the remaining space instead.
            DockPanel dockPanel = new DockPanel();
            Canvas blackBorder = new Canvas
            {
                Height = 3,
                Background = System.Windows.Media.Brushes.Black
            };
            DockPanel.SetDock(blackBorder, Dock.Bottom);
            dockPanel.Children.Add(blackBorder);
            return dockPanel;
        }

        /// <summary>
        /// Docks the control to the top of the given dock panel.
        /// </summary>
        protected void DockChildControl(DockPanel dockPanel, UIElement control)
        {
            // Controls docked in order stack downward from the top, and the last one added fills
            // whatever space remains.
            DockPanel.SetDock(control, Dock.Top);
            dockPanel.Children.Add(control);
        }

        /// <summary>
        /// Creates a label with a tool tip line
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        protected Label CreateToolTipLine(string text)
        {
            return new Label
            {
                Content = text,
                Foreground = System.Windows.Media.Brushes.Black
            };
        }

        /// <summary>
        /// Creates a button with consistent padding
        /// </summary>
        protected Button CreateShortcutButton(string label)
        {
            // Content is left-aligned by default. Shortcuts that want centred text, such as the
            // alignment buttons, override it after creation.
            return new Button
            {
                Content = label,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(4, 0, 4, 0)
            };
        }
    }
}
