/*
 * Builds a scrollable, initially collapsed bottom-bar panel that stacks one control per shortcut.
 * The first Show hides other bottom tools, calls TryGetAllTools on populateGui and lets each
 * shortcut run its first-opening work. Later Show calls only reveal the panel. Enabled state is
 * recomputed whenever navigation enablement or the mapping-or-printing flag changes, and it is
 * applied to all shortcuts at once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telvanex.Tools.ShortcutTools;

namespace Telvanex.Tools
{
    /// <summary>
    /// Bottom-bar tool holding the shortcut panel. The shortcuts are disabled while navigation is
    /// disabled or a mapping or print is running.
    /// </summary>
    internal class ShortcutsTool : BottomToggleTool
    {
        private readonly Environment env;
        private readonly PopulateGUI populateGui;
        private readonly List<IShortcutTool> shortcuts = new List<IShortcutTool>();
        private readonly ScrollViewer panel;
        private bool wasOpened;
        private bool isMappingOrPrintingInProgress;

        public ShortcutsTool(IRequiredByShortcuts required, Environment env, ToolBarVM toolBar, Canvas iconData)
            : base(required.ToolPool, toolBar, "Shortcuts", "Shortcuts", iconData)
        {
            this.env = env;
            populateGui = new PopulateGUI(required.ToolPool);
            // Kept in a local because the substrate alignment shortcut takes it as a dependency,
            // so both entries share one instance.
            var autofocus = new AutofocusShortcut(required);
            shortcuts.Add(populateGui);
            // This receives a method of populateGui, so populateGui has to be created before this
            // line.
            shortcuts.Add(new ResetShortcut(required, populateGui.ShowAlignmentTools));
            shortcuts.Add(new MoveTipToCenterOfPrintingChamberShortcut(required));
            shortcuts.Add(new MoveTopCamToCenterOfPrintingChamberShortcut(required));
            shortcuts.Add(new MoveTipToWellShortcut(required));
            shortcuts.Add(new WashShortcut(required));
            shortcuts.Add(autofocus);
            shortcuts.Add(new AutomaticSubstrateAlignmentShortcut(required, autofocus));
            shortcuts.Add(new SubstrateFeaturesShortcut(required.ToolPool, required.Settings, required.Worktable,
                required.InstrumentController, required.EnvironmentModel.FunctionsSharedBetweenComponents));
            shortcuts.Add(new ResetTopCameraParametersShortcut2(required));
            shortcuts.Add(new RedCrosshairShortcut(required.ToolPool));
            shortcuts.Add(new RotatingCrosshairShortcut(required.ToolPool));

            // Controls are stacked in list order, so the order of the Add calls above is the
            // top-to-bottom order in the panel.
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            foreach (var shortcut in shortcuts)
                stack.Children.Add(shortcut.CreateControl());
            panel = new ScrollViewer
            {
                Content = stack,
                Background = Brushes.White,
                MaxHeight = 400,
                VerticalAlignment = VerticalAlignment.Bottom,
                Visibility = Visibility.Collapsed
            };
            ToolPool.AddUnmanagedView(panel);

            env.PropertyChanged += Env_PropertyChanged;
            // The flag is stored before UpdateEnabled is dispatched through MainThread.Run, so the
            // update reads the new value.
            env.MultiUsedFunctions.IsMappingOrPrintingInProgress += inProgress =>
            {
                isMappingOrPrintingInProgress = inProgress;
                MainThread.Run(UpdateEnabled);
            };
            // Applies the initial state so the shortcuts are correct before either event fires.
            UpdateEnabled();
        }

        /// <summary>
        /// Derived from panel visibility. The setter ignores writes, so only Show and Hide change
        /// it.
        /// </summary>
        public override bool IsActive
        {
            get => panel.Visibility == Visibility.Visible;
            set { }
        }

        public override bool Show()
        {
            if (IsActive)
                return true;

            HideOtherActiveBottomTools();
            // wasOpened makes this block run once per instance, even after later Hide and Show
            // calls.
            if (!wasOpened)
            {
                // The other tools are registered after this one, so they are looked up on the first opening.
                wasOpened = true;
                populateGui.TryGetAllTools();
                foreach (var shortcut in shortcuts)
                    shortcut.ExecuteOnFirstOpening();
            }
            panel.Visibility = Visibility.Visible;
            NotifyPropertyChanged(nameof(IsActive));
            return true;
        }

        public override void Hide()
        {
            panel.Visibility = Visibility.Collapsed;
            NotifyPropertyChanged(nameof(IsActive));
        }

        private void Env_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Environment.IsNavigationEnabled))
                MainThread.Run(UpdateEnabled);
        }

        private void UpdateEnabled()
        {
            // Both conditions must hold. For example, navigation enabled while a print runs gives
            // false.
            bool enabled = env.IsNavigationEnabled && !isMappingOrPrintingInProgress;
            // Every entry must derive from BaseShortcut, because the loop casts each one to it.
            foreach (BaseShortcut shortcut in shortcuts)
                shortcut.IsShortcutEnabled(enabled);
        }
    }
}
