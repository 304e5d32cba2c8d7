/*
 * Code-behind for the print job list: it passes selection changes and dropped files to the
 * Printing3D view model and reorders batch items by drag and drop. A mouse press records the index
 * of the row under the pointer. A later drop within the list compares it with the target row and
 * moves the item by adjacent swaps. If collision checking is on, it first cancels any running
 * check, resets the affected items, and then restarts checking from the earliest affected
 * position. It also applies or resets the transformation of the first selected job and filters
 * text input to digits.
 */
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System;
using System.Threading;

using Telvanex.Shared.Logging;
using System.Text.RegularExpressions;

namespace Telvanex.Actions.Print3D
{
	/// <summary>
	/// Interaction logic for Printing3DDescription.xaml
	/// </summary>
	public partial class Printing3DDescription : UserControl
	{
		private readonly log4net.ILog logger = LogFactory.GetLogger(typeof(Printing3DDescription));

		/// <summary>
		/// The list's live selection, captured on each selection change and read by Button_Click.
		/// </summary>
		private IList SelectedItems;
		/// <summary>
		/// Set on mouse down and -1 until a row has been pressed; a drop is ignored while it is
		/// negative.
		/// </summary>
		private int startDragIndex = -1;
		private int dropIndex = -1;

		public Printing3DDescription()
		{
			InitializeComponent();
		}

		private void jobList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Selection changes during a deletion are ignored and do not reload the preview.
			if (DataContext is Printing3D vm && !vm.deletionInProgress)
			{
				SelectedItems = ((ListBox)sender).SelectedItems;
				vm.ReloadPreview(SelectedItems);
			}
		}

		private void FileDropped(object sender, DragEventArgs e)
		{
			if (DataContext is Printing3D vm && e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				var filesPath = (string[])e.Data.GetData(DataFormats.FileDrop);
				vm.AddFiles(filesPath);
			}
		}

		private void jobList_PreviewDrop(object sender, DragEventArgs e)
		{
			// Only a row dragged within the list (an "object" payload) is a reorder; dropped files
			// are left to FileDropped.
			if (DataContext is Printing3D vm && e.Data.GetDataPresent("object"))
			{

				var listBox = sender as Telvanex.Controls.OrderableListBox;
				var anchestor = FindAnchestor<ListViewItem>(e.OriginalSource as DependencyObject);

				if (anchestor == null)
				{
					return;
				}

				var item = (BatchItem<PrintJobBase>)anchestor.Content;
				// Dropping onto a running item is refused, so the job being printed keeps its
				// position.
				if (item.State == BatchItem<PrintJobBase>.States.Running)
				{
					return;
				}

				dropIndex = listBox.Items.IndexOf(item);
				// Dropping on the same row, or with no recorded press, leaves the list unchanged.
				if (startDragIndex == dropIndex || startDragIndex < 0)
				{
					return;
				}

				if (vm.CheckForCollisionBeforePrint == false)
				{
					this.DoRelocationInList(this.startDragIndex, this.dropIndex, vm);
					return;
				}

				// A running check is cancelled and awaited before items are reset, so it does not
				// work on a list being changed; Wait throws when the task ends cancelled or
				// faulted, which is logged and passed over.
				if (!vm.MultiUsedFunctions.CollisionChecker.CollisionCheckingTask.IsCompleted)
				{
					vm.MultiUsedFunctions.CollisionChecker.CancellationTokenSourceForCollision.Cancel();
					try
					{
						vm.MultiUsedFunctions.CollisionChecker.CollisionCheckingTask.Wait();
					}
					catch (Exception exception)
					{
						this.logger.Error((object)"An exception happened during collision checking", exception);
					}
				}

				// A cancelled token source cannot be reused, so the next check gets a fresh one.
				vm.MultiUsedFunctions.CollisionChecker.CancellationTokenSourceForCollision = new CancellationTokenSource();

				// Every item from the earlier of the two indices onward may change its collision
				// result. Example: dragging from 5 to 2 gives 2, and if the last calculated
				// position is 1, the next line lowers it to 1.
				int locationOfFurthestForwardBatchItemThatSrcOrDstOfDragAndDropOperationsReferences = startDragIndex < dropIndex ? startDragIndex : dropIndex;

				locationOfFurthestForwardBatchItemThatSrcOrDstOfDragAndDropOperationsReferences = locationOfFurthestForwardBatchItemThatSrcOrDstOfDragAndDropOperationsReferences > vm.MultiUsedFunctions.CollisionChecker.LatestLocationCollisionCalculation ? vm.MultiUsedFunctions.CollisionChecker.LatestLocationCollisionCalculation : locationOfFurthestForwardBatchItemThatSrcOrDstOfDragAndDropOperationsReferences;

				// Each affected item drops its dependency links in both directions and returns to
				// Ready before the move, so the following check rebuilds them.
				for (int i = locationOfFurthestForwardBatchItemThatSrcOrDstOfDragAndDropOperationsReferences; i < vm.BatchProcessor.BatchItems.Count; i++)
				{
					foreach (var FileDependee in vm.BatchProcessor.BatchItems[i].BatchItemsFileDependsOn)
					{
						FileDependee.DependentBatchItems.Remove(vm.BatchProcessor.BatchItems[i]);
					}
					vm.BatchProcessor.BatchItems[i].BatchItemsFileDependsOn.Clear();
					vm.BatchProcessor.BatchItems[i].State = BatchItem<PrintJobBase>.States.Ready;
				}

				this.DoRelocationInList(this.startDragIndex, this.dropIndex, vm);

				vm.MultiUsedFunctions.CheckItemsForCollision(locationOfFurthestForwardBatchItemThatSrcOrDstOfDragAndDropOperationsReferences);
			}
		}

		private void DoRelocationInList(int startDragIndex, int dropIndex, Printing3D vm)
		{
			if (startDragIndex >= 0 && dropIndex >= 0)
			{
				// The dragged item moves one step per swap: [a,b,c,d] dragged from 1 to 3 becomes
				// [a,c,b,d] and then [a,c,d,b].
				if (dropIndex > startDragIndex)
				{
					for (var i = startDragIndex; i < dropIndex; i++)
					{
						var tempItem = vm.BatchProcessor.BatchItems[i + 1];
						vm.BatchProcessor.BatchItems.RemoveAt(i + 1);
						vm.BatchProcessor.BatchItems.Insert(i, tempItem);
					}
				}
				else if (dropIndex < startDragIndex)
				{
					// Moving up, each earlier neighbour is shifted behind the item: [a,b,c,d]
					// dragged from 3 to 1 becomes [a,b,d,c] and then [a,d,b,c].
					for (var i = startDragIndex; i > dropIndex; i--)
					{
						var tempItem = vm.BatchProcessor.BatchItems[i - 1];
						vm.BatchProcessor.BatchItems.RemoveAt(i - 1);
						vm.BatchProcessor.BatchItems.Insert(i, tempItem);
					}
				}
			}
		}

		/// <summary>
		/// Walks up the visual tree from the hit element and returns it or its nearest parent of
		/// type T, or null if none is found.
		/// </summary>
		private static T FindAnchestor<T>(DependencyObject current)
			where T : DependencyObject
		{
			do
			{
				if (current is T)
				{
					return (T)current;
				}
				current = VisualTreeHelper.GetParent(current);
			}
			while (current != null);
			return null;
		}

		private void jobList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (DataContext is Printing3D)
			{
				var listBox = sender as Telvanex.Controls.OrderableListBox;
				var anchestor = FindAnchestor<ListViewItem>(e.OriginalSource as DependencyObject);
				if (anchestor != null)
				{
					var item = (BatchItem<PrintJobBase>)anchestor.Content;
					// Records where a possible drag starts; a press outside any row leaves the
					// previous index in place.
					startDragIndex = listBox.Items.IndexOf(item);
				}
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (DataContext is Printing3D vm)
			{
				if (SelectedItems != null && SelectedItems.Count > 0)
				{
					// Only the first selected item is affected.
					var item = SelectedItems[0] as BatchItem<PrintJobBase>;
					if (vm.UseTransformation)
					{
						item.Job.UpdateTransformation(vm.Transformation);
					}
					else
					{
						// The box is passed even when resetting, so substrate-coordinate jobs keep
						// its rotation center and angle.
						item.Job.ResetTransformation(vm.Transformation);
					}
				}
			}
		}

		private void NumericOnly(object sender, TextCompositionEventArgs e)
		{
			// Handled is set when the text contains any character outside 0-9, which stops that
			// input from being entered; pure digits pass through.
			e.Handled = IsTextNumeric(e.Text);
		}

		private static bool IsTextNumeric(string str)
		{
			var reg = new Regex("[^0-9]");
			return reg.IsMatch(str);
		}

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			var tb = sender as TextBox;
			// A lone 0 is cleared, so the box never holds just zero.
			if (tb.Text == "0")
			{
				tb.Text = "";
			}
		}
	}
}
