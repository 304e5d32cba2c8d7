/*
 * A list box whose rows can be dragged by a thumb to reorder the bound collection, and which
 * handles select-all and delete commands. Whatever ItemTemplate is assigned is kept in
 * InnerItemTemplate, while the template actually used is the shared "draggableItemTemplate"
 * resource. A drag starts in the thumb's PreviewMouseMove once the pointer passes the system drag
 * threshold from the point recorded on mouse down. It then records the source index, shows a
 * semi-transparent copy of the row in the adorner layer, and reorders ItemsSource on Drop. The
 * fields startPointList, startIndexList, adornerLayer, dragAdorner and draggedListViewItem carry
 * state between these handlers, and FinishDragOperation clears it after DoDragDrop returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Telvanex.Utilities;

namespace Telvanex.Controls;

/// <summary>
/// Interaction logic for OrderableListBox.xaml
/// </summary>
public partial class OrderableListBox
{
    const int ITEM_ANIMATION_DURATION_MS = 100;

    #region Create DependencyProperty

    /// <summary>
    /// Attached flag; Delete_Executed skips any selected row whose container has it set to true.
    /// </summary>
    public static readonly DependencyProperty LockItemProperty =
                DependencyProperty.RegisterAttached("LockItem",
                                                typeof(bool),
                                                typeof(OrderableListBox),
                                                new PropertyMetadata(false, OnLockChanged));

    /// <summary>
    /// Holds the template the caller assigned to ItemTemplate, because CoerceItemTemplate replaces
    /// the effective value with the drag template.
    /// </summary>
    static readonly DependencyProperty InnerItemTemplateProperty =
        DependencyProperty.Register("InnerItemTemplate",
                                    typeof(DataTemplate),
                                    typeof(OrderableListBox));

    /// <summary>
    /// Static, so one resolved template is shared by every instance once the first coercion looks
    /// it up.
    /// </summary>
    static DataTemplate? overrideItemTemplate = null;
    /// <summary>
    /// Static and shared by all instances: each change of LockItem on any object overwrites it, and
    /// it becomes null when that object is not a ListBoxItem.
    /// </summary>
    private static ListBoxItem? LockedItem;
    #endregion

    /// <summary>
    /// Makes the remove, insert and reset of startIndexList in Thumb_Drop one unit.
    /// </summary>
    private readonly object INDEX_LOCK = new();


    DataTemplate InnerItemTemplate
    {
        get { return (DataTemplate)GetValue(InnerItemTemplateProperty); }
        set { SetValue(InnerItemTemplateProperty, value); }
    }
    /// <summary>
    /// Reorder and delete act on the source collection directly; the cast throws if ItemsSource is
    /// not an IList and yields null if ItemsSource is null.
    /// </summary>
    IList List
    {
        get { return (IList)ItemsSource; }
    }


    /// <summary>
    /// Routes every ItemTemplate value on this type through CoerceItemTemplate.
    /// </summary>
    static OrderableListBox()
    {
        // Override ItemsControl.ItemTemplateProperty's
        // default metadata.
        ItemTemplateProperty.OverrideMetadata(typeof(OrderableListBox),
            new FrameworkPropertyMetadata(null, CoerceItemTemplate));
    }

    public OrderableListBox()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Setting ItemTemplate to template T leaves InnerItemTemplate equal to T, while ItemTemplate's
    /// effective value becomes draggableItemTemplate; a value that is not a DataTemplate is stored
    /// as null.
    /// </summary>
    static object CoerceItemTemplate(DependencyObject d, object baseValue)
    {
        // Save base value as the InnerItemTemplate.
        OrderableListBox thisControl = (OrderableListBox)d;
        thisControl.InnerItemTemplate = baseValue as DataTemplate;

        // Return our overridden template.
        return thisControl.GetOverrideItemTemplate();
    }
    /// <summary>
    /// FindResource throws if no resource with this key is reachable from the first instance that
    /// coerces.
    /// </summary>
    DataTemplate GetOverrideItemTemplate()
    {
        if (overrideItemTemplate == null)
        {
            // Create our template.
            overrideItemTemplate = (DataTemplate)FindResource("draggableItemTemplate");
        }
        return overrideItemTemplate;
    }

    /// <summary>
    /// Keeps the drag copy under the pointer while dragging over the list.
    /// </summary>
    private void lstView_DragOver(object sender, DragEventArgs e)
    {
        if (dragAdorner != null)
        {
            UpdateDragAdorner();
        }
    }
    #region LockItemAttachedProperty
    public static bool GetLockItem(DependencyObject obj)
    {
        return (bool)obj.GetValue(LockItemProperty);
    }

    public static void SetLockItem(DependencyObject obj, bool value)
    {
        obj.SetValue(LockItemProperty, value);
    }

    static void OnLockChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        LockedItem = d as ListBoxItem;
    }
    #endregion

    #region ThumbEvents
    /// <summary>
    /// Position is relative to the window root; Thumb_PreviewMouseMove compares against it in the
    /// same space.
    /// </summary>
    private void Thumb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        this.startPointList = e.GetPosition(null);
    }

    private void Thumb_DragOver(object sender, DragEventArgs e)
    {
        if (dragAdorner != null)
        {
            UpdateDragAdorner();
        }
    }
    /// <summary>
    /// Horizontal offset follows the pointer's movement since the drag began; vertical offset is
    /// the row's current top plus that movement. Example: ptMouseDown (40,30), row top 20, pointer
    /// now (50,90) gives left 10 and top 80.
    /// </summary>
    private void UpdateDragAdorner()
    {
        if (dragAdorner != null)
        {
            //// Get current mouse position
            Point mousePosition = MouseUtilities.GetMousePosition(lstView);
            double left = mousePosition.X - ptMouseDown.X;
            Point itemTopLeft = draggedListViewItem.TranslatePoint(new Point(0, 0), lstView);
            double top = itemTopLeft.Y + mousePosition.Y - ptMouseDown.Y;
            dragAdorner.SetOffsets(left, top);
        }

    }
    /// <summary>
    /// Shows the copy again after Thumb_DragLeave collapsed it.
    /// </summary>
    private void Thumb_DragEnter(object sender, DragEventArgs e)
    {
        if (dragAdorner != null)
        {
            UpdateDragAdorner();
            dragAdorner.Visibility = Visibility.Visible;
        }
    }
    private void Thumb_DragLeave(object sender, DragEventArgs e)
    {
        if (dragAdorner != null)
        {
            dragAdorner.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Example: five items, drag from index 1 onto the row at index 3. RemoveAt(1) shifts later
    /// items up and Insert(3) puts the item at index 3, so the former index-3 item moves to 2. A
    /// drop not over a ListViewItem targets index 4, the last.
    /// </summary>
    private void Thumb_Drop(object sender, DragEventArgs e)
    {
        // Moves the dragged item to the place of the item it is dropped on (or to the end).
        if (startIndexList < 0 || !e.Data.GetDataPresent("object"))
            return;
        var target = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
        int targetIndex = target == null ? List.Count - 1 : lstView.ItemContainerGenerator.IndexFromContainer(target);
        lock (INDEX_LOCK)
        {
            if (targetIndex >= 0 && targetIndex != startIndexList)
            {
                object item = List[startIndexList];
                List.RemoveAt(startIndexList);
                List.Insert(targetIndex, item);
            }
            // Resetting inside the lock means a repeated drop without a new drag returns at the
            // first check.
            startIndexList = -1;
        }
        e.Handled = true;
    }
    #endregion


    /// <summary>
    /// Starts with current itself, then walks visual parents until a T is found or the root returns
    /// null; VisualTreeHelper.GetParent throws for objects that are not visuals.
    /// </summary>
    static T? FindAnchestor<T>(DependencyObject current)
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

    /// <summary>
    /// Removing each handler before adding it keeps exactly one subscription, however many mouse
    /// moves arrive.
    /// </summary>
    private void Thumb_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        Thumb thumb = sender as Thumb;
        lstView = FindAnchestor<OrderableListBox>(thumb);
        lstView.DragEnter -= Thumb_DragEnter;
        lstView.DragOver -= lstView_DragOver;
        lstView.Drop -= Thumb_Drop;
        lstView.DragLeave -= Thumb_DragLeave;
        lstView.DragEnter += Thumb_DragEnter;
        lstView.DragOver += lstView_DragOver;
        lstView.Drop += Thumb_Drop;
        lstView.DragLeave += Thumb_DragLeave;

        Point mousePos = e.GetPosition(null);
        Vector diff = this.startPointList - mousePos;

        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // Either axis exceeding its system minimum counts as a drag; smaller moves are treated
            // as clicks.
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // Get the dragged ListViewItem
                draggedListViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

                if (draggedListViewItem == null)
                    return;

                // Find the data behind the ListViewItem
                var itemToMove = lstView.ItemContainerGenerator.ItemFromContainer(draggedListViewItem);
                if (itemToMove == null)
                {
                    return;
                }

                // If we're processing a job, dragging is not allowed
                var batchItem = draggedListViewItem.Content as Actions.Print3D.BatchItem<Actions.Print3D.PrintJobBase>;
                if (batchItem != null)
                {
                    if (batchItem.IsStarted || batchItem.IsCompleted || batchItem.IsCanceled || batchItem.IsFaulted)
                    {
                        return;
                    }
                }

                // Find what the index is that we need to move
                startIndexList = lstView.Items.IndexOf(itemToMove);
                DataObject dragData = new DataObject("object", itemToMove);

                // Initialize the drag adorner
                if (this.adornerLayer == null)
                {
                    adornerLayer = InitializeAdornerLayer(draggedListViewItem);
                }
                else
                {
                    return;
                }

                // DoDragDrop blocks until the drop or cancel, so cleanup runs right after it.
                DragDrop.DoDragDrop(draggedListViewItem, dragData, DragDropEffects.Move);
                FinishDragOperation();
            }
        }
    }
    /// <summary>
    /// Only clears state when an adorner exists; otherwise adornerLayer keeps its value and later
    /// drags return early.
    /// </summary>
    void FinishDragOperation()
    {
        if (this.adornerLayer != null)
        {
            if (this.dragAdorner != null)
            {

                // Remove the drag adorner from the adorner layer.
                this.adornerLayer.Remove(this.dragAdorner);
                this.dragAdorner = null;
                this.draggedListViewItem = null;
                this.adornerLayer = null;
            }

        }
    }
    private AdornerLayer? adornerLayer;
    private DragAdorner? dragAdorner;
    private ListViewItem? draggedListViewItem;
    private Point ptMouseDown;
    private SelectionMode? selectionModeBkp;

    /// <summary>
    /// The VisualBrush paints the live row at the row's render size and 0.8 opacity; the pointer
    /// position captured here is the origin for UpdateDragAdorner's offsets.
    /// </summary>
    AdornerLayer InitializeAdornerLayer(ListViewItem itemToDrag)
    {
        // Create a brush which will paint the ListViewItem onscreen as the drag proceeds
        VisualBrush? brush = new VisualBrush(itemToDrag);
        dragAdorner = new DragAdorner(lstView, itemToDrag.RenderSize,
            brush)
        { Opacity = 0.8 };

        AdornerLayer layer = AdornerLayer.GetAdornerLayer(lstView);
        layer?.Add(dragAdorner);

        ptMouseDown = MouseUtilities.GetMousePosition(lstView);

        return layer;
    }


    private Point startPointList;
    /// <summary>
    /// -1 marks that no drag source is pending.
    /// </summary>
    private int startIndexList = -1;

    /// <summary>
    /// Single mode cannot hold several selections, so it is switched to Multiple and the old mode
    /// saved in selectionModeBkp; any other mode throws.
    /// </summary>
    private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var listView = sender as OrderableListBox;
        if (listView == null)
            return;

        switch (listView.SelectionMode)
        {
            case SelectionMode.Single:
                listView.selectionModeBkp = listView.SelectionMode;
                listView.SelectionMode = SelectionMode.Multiple;
                listView.SetSelectedItems(listView.List);
                break;
            case SelectionMode.Multiple:
            case SelectionMode.Extended:
                listView.SetSelectedItems(listView.List);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(listView.SelectionMode));
        }


        e.Handled = true;
        // Returns keyboard focus to the list so further keys reach it.
        Keyboard.Focus(listView);
    }

    private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var listView = sender as OrderableListBox;
        if (listView == null || listView.SelectedItems.Count == 0)
            return;

        // The selection is copied first because removing items from the source changes
        // SelectedItems during iteration.
        var selectedItems = new List<object>(listView.SelectedItems.Count);
        foreach (var selectedItem in listView.SelectedItems)
        {
            selectedItems.Add(selectedItem);
        }

        foreach (var selectedItem in selectedItems)
        {
            var container = listView.ItemContainerGenerator.ContainerFromItem(selectedItem);
            // Check if the container is (not) a locked item
            if (container == null) continue;
            if (GetLockItem(container)) continue;

            listView.List.Remove(selectedItem);
        }
    }
}
