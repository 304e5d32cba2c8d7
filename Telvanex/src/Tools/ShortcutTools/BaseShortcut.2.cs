/*
 * Builds the shared WPF pieces for shortcut panels: subclasses use these helpers to create
 * left-aligned, padded buttons, black tooltip label lines and dock panels, and implement
 * IsShortcutEnabled to switch their own controls on or off.
 */
using Telvanex.DesignHelper.Theme;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvanex.Tools.ShortcutTools
{
    public abstract class BaseShortcut
    {

        public abstract void IsShortcutEnabled(bool isEnabled);

        protected DockPanel CreateDockPanel()
        {
            DockPanel dockPanel = new DockPanel();

            Canvas line = new Canvas()
            {
                Height = 3,
                Background = Brushes.Black
            };

            // The 3-pixel black separator is added first and docked to the bottom, so controls
            // later added with DockChildControl stack above it.
            DockPanel.SetDock(line, Dock.Bottom);

            dockPanel.Children.Add(line);

            return dockPanel;
        }
        /// <summary>
        /// Docks the control to the top. Because LastChildFill keeps its default of true, the last
        /// child added fills the remaining space.
        /// </summary>
        protected void DockChildControl(DockPanel dockPanel, UIElement control)
        {
            DockPanel.SetDock(control, Dock.Top);
            dockPanel.Children.Add(control);
        }

        protected Label CreateToolTipLine(string text)
        {
            Label label = new Label
            {
                Content = text,
                Foreground = Brushes.Black,
            };
            return label;
        }

        protected Button CreateShortcutButton(string label) 
        {
            Button btn = new Button
            {
                Content = label,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(4, 0, 4, 0)

            };
            return btn;
        }


    }
}
