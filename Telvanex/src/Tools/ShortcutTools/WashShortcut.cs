/*
 * Shortcut with one 'Run Wash List' button. A click checks, through the injected shortcut
 * dependencies, that the worktable's right plate is a 12-well plate; if so it shows the
 * WashUtensil tool and starts tip washing, otherwise it logs a warning and throws. Any exception
 * in the click, including that one, ends as an error message box on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using log4net;
using Telvanex.Shared.Logging;
using Telvanex.Controls.Dialogs;
namespace Telvanex.Tools.ShortcutTools
{
    public class WashShortcut : BaseShortcut, IShortcutTool
    {
        private readonly ILog logger;

        private IRequiredByShortcuts RequiredByShortcuts;
        private DockPanel panel;
        private Button btn;

        public WashShortcut(IRequiredByShortcuts requiredByShortcuts) : base()
        {
            RequiredByShortcuts = requiredByShortcuts;
            logger = LogFactory.GetLogger(typeof(WashShortcut));
        }

        private Object CreateToolTip()
        {
            ToolTip toolTip = new ToolTip();
            StackPanel panel = new StackPanel() { Orientation = Orientation.Vertical };
            panel.Children.Add(CreateToolTipLine("Run Wash List Steps"));
            toolTip.Content = panel;
            return toolTip;
        }


        public void ExecuteOnFirstOpening()
        {
        }

        public UIElement CreateControl()
        {
            panel = CreateDockPanel();

            DockPanel dockPanel = new DockPanel();

            btn = CreateShortcutButton("Run Wash List");
            btn.Click += this.Btn_Click;
            btn.ToolTip = CreateToolTip();
            // The tooltip still appears after IsShortcutEnabled disables the panel, and with it
            // this button.
            ToolTipService.SetShowOnDisabled(btn, true);
            btn.HorizontalContentAlignment = HorizontalAlignment.Center;
            btn.VerticalContentAlignment = VerticalAlignment.Center;
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            dockPanel.Children.Add(btn);

            DockChildControl(panel, dockPanel);

            return panel;
        }
        public override void IsShortcutEnabled(bool isEnabled)
        {
            // panel stays null until CreateControl runs, so an earlier call does nothing.
            if (panel != null)
            {
                panel.IsEnabled = isEnabled;
            }
        }

        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool is12WellPlateLoaded = false;

                try
                {
                    // A null anywhere in the chain gives null, which '== true' turns into false;
                    // an exception while reading the chain is also treated as no plate.
                    is12WellPlateLoaded = RequiredByShortcuts?.Worktable?.RightPlate?.Is12WellPlate == true;
                }
                catch
                {
                    is12WellPlateLoaded = false;
                }

                if (is12WellPlateLoaded)
                {
                    WashUtensil wash = RequiredByShortcuts.ToolPool.GetTool<WashUtensil>();
                    wash.Show();
                    wash.InitiateTipWashing();
                }
                else
                {
                    logger.Warn("The Wash sequence did not start. 12 well plate is not loaded or a probe is not gripped.");
                    // Thrown only to reach the catch below, which shows this message to the user.
                    throw new Exception("Please ensure a 12 well plate is loaded and a probe is gripped.");
                }
            }
            catch (Exception ex)
            {
                // Dispatcher.Invoke puts the message box on the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Telvanex.Controls.Dialogs.CustomMessageBox.Show("Error", "The sequence failed: " + ex.Message, MessageBoxButton.OK, CustomMessageBoxImage.Error, "");
                });
            }
        }
    }
}
