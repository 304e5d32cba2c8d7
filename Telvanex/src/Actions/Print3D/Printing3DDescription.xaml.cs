/*
 * Code-behind for a print job list that lets the user add files by dropping them, reorder queued
 * batch items by dragging, preview the selection and apply a transformation to the first selected
 * job. A reorder needs two events in order: the mouse press records the pressed row's index in
 * startDragIndex, and the later drop finds the target row and moves the item. When collision
 * checking is on, the drop first cancels and awaits any running check. It then unlinks
 * dependencies and resets items to Ready from the earliest affected index, moves the item, and
 * restarts checking from that index.
 */
using Telvanex.Controls;
using Telvanex.Shared.Logging;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Telvanex.Actions.Print3D
{
    public partial class Printing3DDescription : UserControl
    {
        private readonly ILog logger;
        /// <summary>
        /// Holds the list's own SelectedItems collection from the last handled selection change,
        /// for Button_Click to act on; it stays null until then.
        /// </summary>
        private IList SelectedItems;

        public Printing3DDescription()
        {
            InitializeComponent();
            logger = LogFactory.GetLogger(typeof(Printing3DDescription));
        }
        private void jobList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Printing3D vm = this.DataContext as Printing3D;
            // Selection changes raised while a deletion is in progress are ignored, so neither the
            // cached selection nor the preview is updated then.
            if (vm != null && !vm.deletionInProgress)
            {
                SelectedItems = (sender as OrderableListBox).SelectedItems;
                vm.ReloadPreview(SelectedItems);
            }
        }

        private void FileDropped(object sender, DragEventArgs e)
        {
            Printing3D vm = this.DataContext as Printing3D;
            // Only file-drop payloads are handled here, and the array of paths is passed on as it
            // is.
            if (vm != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] list = (string[])e.Data.GetData(DataFormats.FileDrop);
                vm.AddFiles(list);
            }
        }

        /// <summary>
        /// A value of -1 means no row has been pressed yet, and a drop then moves nothing.
        /// </summary>
        private int startDragIndex = -1;
        /// <summary>
        /// Index of the row under the last drop onto a row, -1 until one happens.
        /// </summary>
        private int dropIndex = -1;

        private void jobList_PreviewDrop(object sender, DragEventArgs e)
        {
            Printing3D vm = this.DataContext as Printing3D;
            // Only a row dragged within the list (an "object" payload) is a reorder; dropped
            // files are left to FileDropped.
            if (vm != null && e.Data.GetDataPresent("object"))
            {
                OrderableListBox listBox = sender as OrderableListBox;
                ListViewItem listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
                // A drop outside any row, or onto an item whose state is Running, moves nothing.
                if (listViewItem == null)
                    return;
                var droppedData = (BatchItem<PrintJobBase>)listViewItem.Content;
                if (droppedData.State == BatchItem<PrintJobBase>.States.Running)
                    return;
                dropIndex = listBox.Items.IndexOf(droppedData);
                // Dropping a row onto its own position changes nothing.
                if (startDragIndex == dropIndex || startDragIndex < 0)
                {
                    return;
                }
                else if (!vm.CheckForCollisionBeforePrint)
                {
                    this.DoRelocationInList(startDragIndex, dropIndex, vm);
                }
                else
                {
                    // A check still running is cancelled and awaited before the list changes; any
                    // exception from the wait is logged and the drop goes on.
                    if (!vm.MultiUsedFunctions.CollisionChecker.CollisionCheckingTask.IsCompleted)
                    {
                        vm.MultiUsedFunctions.CollisionChecker.CancellationTokenSourceForCollision.Cancel();
                        try
                        {
                            vm.MultiUsedFunctions.CollisionChecker.CollisionCheckingTask.Wait();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("An exception happened during collision checking", ex);
                        }
                    }
                    // A new source is set because the cancelled one stays cancelled and would stop
                    // the next check at once.
                    vm.MultiUsedFunctions.CollisionChecker.CancellationTokenSourceForCollision = new CancellationTokenSource();
                    // Checking restarts at the lowest of the drag index, the drop index and the
                    // last checked location; e.g. drag 5, drop 2, latest 3 gives 2.
                    int intToCheckCollisionFrom = startDragIndex < dropIndex ? startDragIndex : dropIndex;
                    intToCheckCollisionFrom = intToCheckCollisionFrom > vm.MultiUsedFunctions.CollisionChecker.LatestLocationCollisionCalculation ? vm.MultiUsedFunctions.CollisionChecker.LatestLocationCollisionCalculation : intToCheckCollisionFrom;
                    // Every item from that index to the end is removed from the
                    // DependentBatchItems of each item it depends on, has its own dependency list
                    // cleared and is set back to Ready.
                    for (int i = intToCheckCollisionFrom; i < vm.BatchProcessor.BatchItems.Count; i++)
                    {
                        //remove the depending relationships between the batch items
                        foreach (var batchItem in vm.BatchProcessor.BatchItems[i].BatchItemsFileDependsOn)
                        {
                            batchItem.DependentBatchItems.Remove(vm.BatchProcessor.BatchItems[i]);
                        }
                        vm.BatchProcessor.BatchItems[i].BatchItemsFileDependsOn.Clear();
                        vm.BatchProcessor.BatchItems[i].State = BatchItem<PrintJobBase>.States.Ready;
                    }
                    this.DoRelocationInList(startDragIndex, dropIndex, vm);
                    // Collision checking restarts only after the move, so it runs on the new
                    // order.
                    vm.MultiUsedFunctions.CheckItemsForCollision(intToCheckCollisionFrom);
                }
            }
        }

        /// <summary>
        /// Moves the item at startDragIndex to dropIndex by shifting one neighbour past it per
        /// step; e.g. start 1, drop 3: the items at 2 and 3 each move up one place, leaving the
        /// dragged item at 3. With start 3, drop 1, each step reinserts the item just above one
        /// place lower, leaving the dragged item at 1. A negative index or equal indices change
        /// nothing.
        /// </summary>
        private void DoRelocationInList(int startDragIndex, int dropIndex, Printing3D vm)
        {
            if (startDragIndex >= 0 && dropIndex >= 0)
            {
                if (dropIndex > startDragIndex)
                {
                    for (int i = startDragIndex; i < dropIndex; i++)
                    {
                        var toMove = vm.BatchProcessor.BatchItems[i + 1];
                        vm.BatchProcessor.BatchItems.RemoveAt(i + 1);
                        vm.BatchProcessor.BatchItems.Insert(i, toMove);
                    }
                }
                else if (dropIndex < startDragIndex)
                {
                    for (int i = startDragIndex; i > dropIndex; i--)
                    {
                        var toMove = vm.BatchProcessor.BatchItems[i - 1];
                        vm.BatchProcessor.BatchItems.RemoveAt(i - 1);
                        vm.BatchProcessor.BatchItems.Insert(i, toMove);
                    }
                }
            }
        }

        /// <summary>
        /// Tests the given element first, then walks up the visual tree and returns the first
        /// element of type T, or null once the root is passed.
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
            Printing3D vm = this.DataContext as Printing3D;
            if (vm != null)
            {
                OrderableListBox listBox = sender as OrderableListBox;
                ListViewItem listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
                // A press outside any row leaves the previous startDragIndex in place.
                if (listViewItem != null)
                {
                    var draggedItem = (BatchItem<PrintJobBase>)listViewItem.Content;
                    startDragIndex = listBox.Items.IndexOf(draggedItem);
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Printing3D vm = this.DataContext as Printing3D;
            if (vm != null && SelectedItems != null && SelectedItems.Count > 0)
            {
                // Only the first selected item is changed; UseTransformation picks between
                // applying the view model's transformation and resetting with it.
                BatchItem<PrintJobBase> item = SelectedItems[0] as BatchItem<PrintJobBase>;
                if (vm.UseTransformation)
                    item.Job.UpdateTransformation(vm.Transformation);
                else
                    item.Job.ResetTransformation(vm.Transformation);
            }
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled blocks typed text that contains any character outside 0-9, so "12"
            // passes and "1a" is rejected whole.
            e.Handled = ContainsNonDigit(e.Text);
        }

        private static bool ContainsNonDigit(string str)
        {
            Regex reg = new Regex("[^0-9]");
            return reg.IsMatch(str);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            // Only the exact text "0" is cleared; "00" or "10" are kept.
            if (textBox.Text == "0")
            {
                textBox.Text = "";
            }
        }
    }
}
