/*
 * A bottom toolbar toggle that shows or hides a print-history list and keeps a count badge in step
 * with it. The constructor creates the ListTool for the given context, adds the supplied TextBlock
 * to the icon canvas as the badge, and registers the list as an unmanaged view. IsActive mirrors
 * the list's expanded state, so Show and Hide only change that state and raise the property
 * change.
 */
using Telvanex.Actions.Print3D;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Telvanex.Tools
{
	internal class ListBarTool : BottomToggleTool
	{
		readonly Controls.ListTool listTool;
		private readonly Classes.ListToolContext listToolContext;

		private TextBlock AddedElement;

		public ListBarTool(ToolPool toolPool, ToolBarVM toolBar, Devices.DeviceManager deviceManager, Canvas iconData, TextBlock elementToAddToCanvas, Classes.ListToolContext dataContext, bool isIndependent = false) : base(toolPool, toolBar, "ListBarTool", "Print History", iconData, true, isIndependent)
		{
			listTool = new Controls.ListTool(dataContext);
			dataContext.ProcessedBatchItems.CollectionChanged += ProcessedBatchItems_CollectionChanged;
			listToolContext = dataContext;

			AddedElement = elementToAddToCanvas;
			iconData.Children.Add(AddedElement);
			
			ToolPool.AddUnmanagedView(listTool);
		}

		/// <summary>
		/// The setter ignores its value, so the state changes only through Show and Hide.
		/// </summary>
		public override bool IsActive { get => listTool.IsExpanded; set { } }

		public override void Hide()
		{
			listTool.SetIsExpanded(false);
			NotifyPropertyChanged("IsActive");
		}

		public override bool Show()
		{
			// If the list is already expanded, this returns early without raising a property
			// change.
			if (listTool.IsExpanded)
				return true;

			// Other active bottom tools are hidden before this list expands.
			HideOtherActiveBottomTools();
			listTool.SetIsExpanded(true);

			NotifyPropertyChanged("IsActive");
			return listTool.IsExpanded;
		}

		private void ProcessedBatchItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			//Change the number in the History Button
			AddedElement.Text = (sender as IList<BatchItem<PrintJobBase>>).Count.ToString();
		}
	}
}
