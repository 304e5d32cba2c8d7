/*
 * Wraps a data manager bar as a bottom tool that can be toggled on and off. The constructor builds
 * the view model and the bar once and registers the bar with the tool pool as an unmanaged view.
 * Show closes the other active bottom tools, activates the view model, passes it the stage's
 * active cantilever and then expands the bar. Hide deactivates the view model and collapses the
 * bar. IsActive only reports whether the bar is expanded.
 */
using Telvanex.DataManager;
using Telvanex.Devices;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools
{
    /// <summary>
    /// Shows media (currently pictures and videos) in the form a hideable bar at the bottom of the screen.
    /// </summary>
    class MediaBarTool : BottomToggleTool
    {
        private readonly IStageController stageController;
        private readonly DataManagerBar dataManagerBar;
        private readonly DataManagerBarVM dmVM;

        public MediaBarTool(ToolPool toolPool, ToolBarVM toolBar, IStageController stageController, DataManager.DataManager dataManager, Canvas iconData)
            : base(toolPool, toolBar, "MediaBar", "Show results", iconData, allowsMultipleOpenTools: true)
        {
            this.stageController = stageController;
            this.dmVM = new DataManagerBarVM(dataManager);
            this.dataManagerBar = MediaBarTool.CreateDataManagerBar(dmVM);
            ToolPool.AddUnmanagedView(dataManagerBar);
        }

        public override bool IsActive
        {
            get { return dataManagerBar.IsExpanded; }
            // Assignments are ignored, so the active state changes only through Show and Hide.
            set { }
        }

        /// <inheritdoc/>
        public override bool Show()
        {
            // If the bar is already open, the view model is not activated again and the cantilever
            // is not refreshed.
            if (dataManagerBar.IsExpanded)
            {
                return true;
            }
            HideOtherActiveBottomTools();
            dmVM.Activate();
            // The cantilever is read each time the bar opens, so the bar shows the cantilever that
            // is active at that moment.
            dmVM.CantileverProperties = stageController.ActiveCantilever;
            dataManagerBar.SetIsExpanded(true);
            NotifyPropertyChanged(nameof(IsActive));
            return dataManagerBar.IsExpanded;
        }

        /// <inheritdoc/>
        public override void Hide()
        {
            // There is no expanded check here, so Hide deactivates the view model even when the
            // bar is already collapsed.
            dmVM.Deactivate();
            dataManagerBar.SetIsExpanded(false);
            NotifyPropertyChanged(nameof(IsActive));
        }

        private static DataManagerBar CreateDataManagerBar(DataManagerBarVM dmVM)
        {
            return new DataManagerBar()
            {
                DataContext = dmVM,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom
            };
        }
    }
}
