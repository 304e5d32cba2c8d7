/*
 * Lets the user reorder the items of a bound IList by dragging a thumb inside each item, using
 * Surface drag and drop. A thumb press finds the enclosing list and starts a drag whose cursor is
 * a copy of the item's container. Drag-over and query-target handlers on each container then
 * choose a target index. With animation on, a thread-pool loop reads targetIndex and currentIndex
 * under INDEX_LOCK and moves the item on the dispatcher while shrinking the old slot; without it,
 * drag-over moves the item at once. Edge scrolling runs on a background task polled through
 * doScroll, and StopDragging restores the cursor, AllowDrop and scrolling state.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telvanex.Shared.Extensions;
using Microsoft.Surface.Presentation;
using Microsoft.Surface.Presentation.Controls;
using Microsoft.Surface.Presentation.Controls.Primitives;

namespace Telvanex.Base.Controls
{
    public partial class OrderableListBox
    {
        /// <summary>
        /// Selects between the thread-pool animation loop, which defaults to on, and the immediate
        /// remove-and-insert path in OnDragOverItem and OnTargetChanged.
        /// </summary>
        public static readonly DependencyProperty UseAnimationProperty = DependencyProperty.Register(nameof(UseAnimation), typeof(bool), typeof(OrderableListBox), new PropertyMetadata(true));
        /// <summary>
        /// Template for the dragged copy; when it is null, StartDrag falls back to
        /// InnerItemTemplate.
        /// </summary>
        public static readonly DependencyProperty DragItemTemplateProperty = DependencyProperty.Register(nameof(DragItemTemplate), typeof(DataTemplate), typeof(OrderableListBox), new PropertyMetadata(null));

        /// <summary>
        /// Attached to item containers: a locked item cannot start a drag, cannot be a drop target,
        /// and is skipped by Delete_Executed; setting it to true on the item being dragged cancels
        /// that drag.
        /// </summary>
        public static readonly DependencyProperty LockItemProperty =
            DependencyProperty.RegisterAttached("LockItem", typeof(bool), typeof(OrderableListBox), new PropertyMetadata(false, OnLockChanged));

        /// <summary>
        /// Keeps the ItemTemplate value the caller assigned, because CoerceItemTemplate replaces
        /// the effective ItemTemplate with the draggable template.
        /// </summary>
        private static readonly DependencyProperty InnerItemTemplateProperty = DependencyProperty.Register(nameof(InnerItemTemplate), typeof(DataTemplate), typeof(OrderableListBox), new PropertyMetadata(null));

        /// <summary>
        /// Inherited down the visual tree, so elements inside the drag cursor's template can read
        /// the template set on the drag container.
        /// </summary>
        private static readonly DependencyProperty DragCursorTemplateProperty =
            DependencyProperty.RegisterAttached("DragCursorTemplate", typeof(DataTemplate), typeof(OrderableListBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Length of both the shrink animation for a vacated slot and the grow animation for a
        /// newly created container.
        /// </summary>
        private const int ITEM_ANIMATION_DURATION_MS = 100;

        static OrderableListBox()
        {
            // Every ItemTemplate value set on this list passes through CoerceItemTemplate.
            ItemTemplateProperty.OverrideMetadata(typeof(OrderableListBox), new FrameworkPropertyMetadata(null, CoerceItemTemplate));
        }

        public OrderableListBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static caches shared by all instances and filled on first use by whichever instance asks
        /// first.
        /// </summary>
        private static DataTemplate overrideItemTemplate;
        private static DataTemplate draggableItemCursorTemplate;

        /// <summary>
        /// Mouse.OverrideCursor from before the drag, put back by StopDragging.
        /// </summary>
        private Cursor overrideCursorBkp;
        /// <summary>
        /// Where the drag began; OnTargetChanged moves the item back here when the cursor leaves
        /// every target.
        /// </summary>
        private int dragStartIndex;
        /// <summary>
        /// Index where the dragged item sits in List right now.
        /// </summary>
        private int currentIndex;
        /// <summary>
        /// Insertion index requested by drag-over for the animation loop; -1 means no move is
        /// pending.
        /// </summary>
        private int targetIndex;
        /// <summary>
        /// The animation loop reads targetIndex and currentIndex together under this lock, and the
        /// removal callback adjusts them under it.
        /// </summary>
        private readonly object INDEX_LOCK = new object();

        /// <summary>
        /// Running edge-scroll task, or null once it finishes.
        /// </summary>
        private Task scrollTask;
        /// <summary>
        /// Polled by the scroll task after each 500 ms pause; clearing it ends scrolling.
        /// </summary>
        private bool doScroll;

        /// <summary>
        /// Non-null exactly while a drag started here is active; AnimationLoop keeps running until
        /// it becomes null.
        /// </summary>
        private SurfaceDragCursor dragCursor;
        /// <summary>
        /// Nullable so StopDragging can tell a saved value from none.
        /// </summary>
        private bool? allowDropBkp;
        private SelectionMode? selectionModeBkp;

        public bool UseAnimation
        {
            get => (bool)GetValue(UseAnimationProperty);
            set => SetValue(UseAnimationProperty, value);
        }

        public DataTemplate DragItemTemplate
        {
            get => (DataTemplate)GetValue(DragItemTemplateProperty);
            set => SetValue(DragItemTemplateProperty, value);
        }

        public static bool GetLockItem(DependencyObject obj)
        {
            return (bool)obj.GetValue(LockItemProperty);
        }

        public static void SetLockItem(DependencyObject obj, bool value)
        {
            obj.SetValue(LockItemProperty, value);
        }

        private DataTemplate InnerItemTemplate
        {
            get => (DataTemplate)GetValue(InnerItemTemplateProperty);
            set => SetValue(InnerItemTemplateProperty, value);
        }

        /// <summary>
        /// OnItemsSourceChanged only lets an IList or null through, so this cast holds for any
        /// non-null source.
        /// </summary>
        private IList List => (IList)ItemsSource;

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (newValue != null && !(newValue is IList))
            {
                throw new ArgumentException("ItemsSource must be of type " + typeof(IList).FullName);
            }

            base.OnItemsSourceChanged(oldValue, newValue);
        }

        /// <summary>
        /// Each container gets zero margin, a transparent one-pixel border and no minimum height,
        /// and takes AllowDrop from the list, so containers accept drops only while StartDrag has
        /// AllowDrop switched on.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            var o = base.GetContainerForItemOverride();

            if (o is ListBoxItem container)
            {
                container.Margin = new Thickness();
                container.BorderThickness = new Thickness(1);
                container.BorderBrush = Brushes.Transparent;
                container.MinHeight = 0;

                BindingOperations.SetBinding(container, AllowDropProperty, new Binding(nameof(AllowDrop)) { Source = this });
                SurfaceDragDrop.AddDragOverHandler(container, OnDragOverItem);
                SurfaceDragDrop.AddQueryTargetHandler(container, OnQueryItem);

                // A container created during an animated drag, such as the one for the copy the
                // loop inserts, grows from zero height to its desired height.
                if (dragCursor != null && UseAnimation)
                    container.Loaded += (s, e) =>
                    {
                        container.BeginAnimation(HeightProperty, new DoubleAnimation(0, container.DesiredSize.Height, new Duration(TimeSpan.FromMilliseconds(ITEM_ANIMATION_DURATION_MS))));
                    };

                container.CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, SelectAll_Executed));
            }

            return o;
        }

        /// <summary>
        /// Detaches the drag handlers that GetContainerForItemOverride attached, so a released
        /// container no longer reacts to drags.
        /// </summary>
        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is UIElement uiElement)
            {
                SurfaceDragDrop.RemoveDragOverHandler(uiElement, OnDragOverItem);
                SurfaceDragDrop.RemoveQueryTargetHandler(uiElement, OnQueryItem);
            }

            base.ClearContainerForItemOverride(element, item);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Escape cancels only an active drag.
            if (e.Key == Key.Escape && dragCursor != null)
                SurfaceDragDrop.CancelDragDrop(dragCursor);
            base.OnKeyUp(e);
        }

        /// <summary>
        /// Undoes the temporary Multiple mode that SelectAll_Executed sets for a Single-mode list:
        /// once the selection stops covering every item, the saved mode returns and the items just
        /// deselected are selected. Example: five items are all selected; clicking one toggles it
        /// off, the count drops to four, and the mode returns to Single with that clicked item
        /// selected.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // Keeps keyboard focus on the list so Escape and the command bindings reach it.
            Keyboard.Focus(this);

            if (SelectionMode != SelectionMode.Multiple)
                return;
            if (selectionModeBkp == null)
                return;
            if (SelectedItems.Count == Items.Count)
                return;

            SelectionMode = selectionModeBkp.Value;
            selectionModeBkp = null;
            SetSelectedItems(e.RemovedItems);
        }

        /// <summary>
        /// Looked up once and cached statically; FindResource throws if the key cannot be found.
        /// </summary>
        private DataTemplate GetOverrideItemTemplate()
        {
            if (overrideItemTemplate == null)
            {
                overrideItemTemplate = (DataTemplate)FindResource("draggableItemTemplate");
            }

            return overrideItemTemplate;
        }

        private DataTemplate GetCursorItemTemplate()
        {
            if (draggableItemCursorTemplate == null)
            {
                draggableItemCursorTemplate = (DataTemplate)FindResource("draggableItemCursorTemplate");
            }

            return draggableItemCursorTemplate;
        }

        /// <summary>
        /// Mouse and touch presses both hand their input device to StartDrag on the list that
        /// contains the thumb.
        /// </summary>
        private void SurfaceThumb_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            FindList(sender)?.StartDrag(sender, e.Device);
        }

        private void SurfaceThumb_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            FindList(sender)?.StartDrag(sender, e.Device);
        }

        /// <summary>
        /// Starts the drag: builds the cursor visual, attaches cancel, complete and target
        /// handlers, records the indices, hides the mouse cursor, starts the animation loop and
        /// turns AllowDrop on.
        /// </summary>
        private void StartDrag(object sender, InputDevice device)
        {
            //setup drag and drop
            var thumb = sender as FrameworkElement;
            // The thumb sits inside the item template, so its DataContext is the list item.
            var data = thumb.DataContext;
            var container = ItemContainerGenerator.ContainerFromItem(data) as ListBoxItem;
            // Items that have no container or are locked do not start a drag.
            if (container == null || GetLockItem(container)) return;
            // The cursor visual is the same size as the source container and shows the same
            // content through the cursor template, which reads the inherited DragCursorTemplate.
            var dragContainer = new SurfaceListBoxItem() { Width = container.ActualWidth, Height = container.ActualHeight, Content = container.Content };
            SetDragCursorTemplate(dragContainer, DragItemTemplate ?? InnerItemTemplate);
            dragContainer.ContentTemplate = GetCursorItemTemplate();
            dragContainer.DataContext = data;
            dragContainer.Style = container.Style;
            dragCursor = SurfaceDragDrop.BeginDragDrop(thumb, container, dragContainer, data, new[] { device }, DragDropEffects.Move);

            // When BeginDragDrop returns null, no handlers or state are set up and the list stays
            // as it was.
            if (dragCursor == null) return;

            SurfaceDragDrop.AddDragCanceledHandler(thumb, OnDragCanceled);
            SurfaceDragDrop.AddDragCompletedHandler(thumb, OnDragComplete);
            SurfaceDragDrop.AddTargetChangedHandler(dragContainer, OnTargetChanged);

            dragCursor.CanRotate = false;
            dragCursor.CanScale = false;

            // With targetIndex at -1, the animation loop waits until drag-over sets a target.
            currentIndex = List.IndexOf(data);
            dragStartIndex = currentIndex;
            targetIndex = -1;
            SelectedIndex = currentIndex;
            overrideCursorBkp = Mouse.OverrideCursor;
            // Hides the system pointer so only the drag visual follows the input.
            Mouse.OverrideCursor = Cursors.None;

            if (UseAnimation)
            {
                // If the loop cannot be queued, the drag is canceled, and the cancel handler runs
                // StopDragging.
                bool isWorkItemQueued = ThreadPool.QueueUserWorkItem(AnimationLoop);

                if (!isWorkItemQueued)
                {
                    SurfaceDragDrop.CancelDragDrop(dragCursor);
                    return;
                }
            }

            // Saved before the change so StopDragging can restore it.
            allowDropBkp = AllowDrop;
            AllowDrop = true; //enable default behaviour: start and stop dragging, instead of simple over/drop events
            Keyboard.Focus(this);
        }

        /// <summary>
        /// Runs on a thread-pool thread for the whole drag. Each pass copies target and current
        /// under the lock and, when a move is due, inserts the item at the target on the
        /// dispatcher, then shrinks the old container and removes it once the shrink completes.
        /// Example: current 2, target 5; insert at 5, then remove at 2, so currentIndex goes from 5
        /// to 4 and targetIndex from 5 to 4.
        /// </summary>
        private void AnimationLoop(object state)
        {
            bool animating = false;
            while (dragCursor != null)
            {
                var insertIndex = -1;
                int removeIndex;
                ListBoxItem toRemove;

                lock (INDEX_LOCK)
                {
                    insertIndex = targetIndex;
                    removeIndex = currentIndex;
                }

                if (insertIndex >= 0)
                {
                    // A target equal to the current index or one past it would put the item back
                    // where it is, so those cases do nothing.
                    if (insertIndex < removeIndex || insertIndex > removeIndex + 1)
                    {
                        // The container of the old slot, which is animated to zero height.
                        toRemove = (ListBoxItem)ItemContainerGenerator.ContainerFromIndex(removeIndex);

                        Dispatcher.Invoke(() =>
                        {
                            var data = toRemove.DataContext;

                            //Animate removing current item
                            DoubleAnimation size = new DoubleAnimation(toRemove.ActualHeight, 0, new Duration(TimeSpan.FromMilliseconds(ITEM_ANIMATION_DURATION_MS)));
                            // Runs after the shrink: removes the old slot and shifts currentIndex
                            // and targetIndex down when they lie past the removed position.
                            size.Completed += (s, e1) =>
                            {
                                lock (INDEX_LOCK)
                                {
                                    // If the old container has been locked and the inserted slot
                                    // holds the same item, the two indices swap, so the newly
                                    // inserted copy is removed and the item stays in its old slot.
                                    if (GetLockItem(toRemove) && List[insertIndex] == data)
                                    {
                                        int tmp = removeIndex;
                                        removeIndex = insertIndex;
                                        insertIndex = tmp;
                                    }

                                    List.RemoveAt(removeIndex);
                                    if (removeIndex < currentIndex)
                                        currentIndex--;
                                    if (targetIndex != currentIndex && targetIndex > removeIndex)
                                        targetIndex--;
                                }

                                // Releases the wait below so the loop can read the next target.
                                animating = false;
                            };
                            toRemove.BeginAnimation(HeightProperty, size);
                            // Set before the insert so the wait below cannot end before the shrink
                            // has finished.
                            animating = true;
                            //Add item at right position
                            List.Insert(insertIndex, data);
                            if (insertIndex < removeIndex)
                                removeIndex++;
                            currentIndex = insertIndex;
                            SelectedIndex = insertIndex;
                        });
                    }
                }
                // Polls every 20 ms.
                do //prevent animation being interrupted
                {
                    //Wait until animation is done
                    Thread.Sleep(20);
                } while (animating);
            }
        }

        /// <summary>
        /// Works out the drop index from the hovered container's index plus one when the cursor is
        /// in its lower half. Example: cursor in the lower half of item 3 gives 4. With animation
        /// this only records targetIndex; otherwise it moves the item at once.
        /// </summary>
        private void OnDragOverItem(object sender, SurfaceDragDropEventArgs e)
        {
            if (e.Cursor != dragCursor) return;

            e.Handled = true;
            e.Effects = e.Cursor.AllowedEffects;

            // The sender may be an element inside a container, so the container is found by
            // walking up the visual tree; disabled containers are ignored.
            if (!(sender is DependencyObject item) || !(item.FindVisualParent<ListBoxItem>() is ListBoxItem currentItem) || !currentItem.IsEnabled) return;

            int target = ItemContainerGenerator.IndexFromContainer(currentItem);

            Point p = e.Cursor.GetPosition(currentItem);

            // Positions outside the container's height are ignored.
            if (p.Y < 0 || p.Y > currentItem.ActualHeight)
                return;

            if (p.Y > currentItem.ActualHeight / 2)
            {
                target++;
            }

            if (UseAnimation)
            {
                if ((target > currentIndex) && target <= currentIndex)
                    return;

                // An unchanged target is skipped so the loop is not asked to repeat a move.
                if (targetIndex == target)
                    return;

                targetIndex = target;
            }
            else
            {
                // When moving down, the target is reduced by one because the item is removed
                // before it is inserted. Example: current 1, target 4 becomes 3, so the item lands
                // just before the old item 4. Current 2, target 3 becomes 2, and nothing moves.
                if (target < currentIndex || (--target) > currentIndex)
                {
                    List.RemoveAt(currentIndex);
                    List.Insert(target, e.Cursor.Data);
                    SelectedIndex = target;
                    currentIndex = target;
                }
            }

        }

        /// <summary>
        /// A locked item, and any position beyond the list's top or bottom edge, proposes the
        /// dragged item's own container as the target, so the item stays put; edge positions also
        /// start scrolling, and positions inside the list stop it.
        /// </summary>
        private void OnQueryItem(object sender, QueryTargetEventArgs e)
        {
            if (GetLockItem(sender as DependencyObject))
            {
                e.ProposedTarget = (FrameworkElement)ItemContainerGenerator.ContainerFromIndex(currentIndex);
                return;
            }

            var y = e.Cursor.GetPosition(this).Y;

            if (y >= ActualHeight)
            {
                e.ProposedTarget = (FrameworkElement)ItemContainerGenerator.ContainerFromIndex(currentIndex);
                StartScrollingDown();
            }
            else if (y <= 0)
            {
                e.ProposedTarget = (FrameworkElement)ItemContainerGenerator.ContainerFromIndex(currentIndex);
                StartScrollingUp();
            }
            else
            {
                doScroll = false;
            }
        }

        /// <summary>
        /// When the cursor leaves every target, the item returns to dragStartIndex: through
        /// targetIndex when animating, or at once otherwise.
        /// </summary>
        private void OnTargetChanged(object sender, TargetChangedEventArgs e)
        {
            if (e.Cursor.CurrentTarget == null)
            {
                if (UseAnimation)
                {
                    targetIndex = dragStartIndex;
                }
                else
                {
                    List.Remove(e.Cursor.Data);
                    List.Insert(dragStartIndex, e.Cursor.Data);
                    SelectedIndex = currentIndex = dragStartIndex;
                }
            }
        }

        /// <summary>
        /// Canceling and completing both end through StopDragging.
        /// </summary>
        private void OnDragCanceled(object sender, SurfaceDragDropEventArgs e)
        {
            StopDragging();
            e.Handled = true;
        }

        private void OnDragComplete(object sender, SurfaceDragCompletedEventArgs e)
        {
            StopDragging();
            e.Handled = true;
        }

        /// <summary>
        /// Clearing dragCursor ends AnimationLoop after its current pass, and doScroll stops any
        /// scroll task after its next pause; the item's final position is then scrolled into view.
        /// </summary>
        private void StopDragging()
        {
            AllowDrop = allowDropBkp.GetValueOrDefault();
            allowDropBkp = null;
            dragCursor = null;
            Mouse.OverrideCursor = overrideCursorBkp;
            overrideCursorBkp = null;
            doScroll = false;
            ScrollIntoView(List[currentIndex]);
        }

        /// <summary>
        /// Finds the last container whose bottom edge lies inside the list; the next index is the
        /// first item hidden below. Only one scroll task runs at a time, and it brings the next
        /// item into view every 500 ms. Example: with items 0 to 5 visible out of 10, it scrolls to
        /// 6, 7, 8 and 9 unless stopped. When the last item is already visible, startIndex reaches
        /// List.Count and nothing starts.
        /// </summary>
        private void StartScrollingDown()
        {
            if (scrollTask != null && scrollTask.Status != TaskStatus.RanToCompletion)
                return;

            var startIndex = List.Count - 1;

            while (startIndex >= 0)
            {
                FrameworkElement current = (FrameworkElement)ItemContainerGenerator.ContainerFromIndex(startIndex);
                if (current != null && current.TranslatePoint(new Point(0, current.ActualHeight), this).Y < ActualHeight)
                {
                    startIndex++;
                    break;
                }

                startIndex--;
            }

            if (startIndex >= List.Count)
                return;

            doScroll = true;

            scrollTask = Task.Run(() =>
            {
                do
                {
                    var item = List[startIndex];
                    // The item is read before the pause, so a stop during the pause ends the loop
                    // without scrolling.
                    Thread.Sleep(500);
                    if (!doScroll)
                        break;

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ScrollIntoView(item);
                    }));

                    startIndex++;
                } while (startIndex < List.Count);

                // Cleared so the next edge query can start a new task.
                scrollTask = null;
            });
        }

        /// <summary>
        /// Mirror of StartScrollingDown: finds the first container whose top lies below the list's
        /// top edge and steps back one to the last item hidden above. When item 0 is already
        /// visible, startIndex becomes -1 and nothing starts.
        /// </summary>
        private void StartScrollingUp()
        {
            if (scrollTask != null && scrollTask.Status != TaskStatus.RanToCompletion)
                return;

            var startIndex = 0;

            while (startIndex < List.Count)
            {
                FrameworkElement current = (FrameworkElement)ItemContainerGenerator.ContainerFromIndex(startIndex);
                if (current != null && current.TranslatePoint(new Point(0, 0), this).Y > 0)
                {
                    startIndex--;
                    break;
                }

                startIndex++;
            }

            if (startIndex < 0)
                return;

            doScroll = true;

            scrollTask = Task.Run(() =>
            {
                do
                {
                    var item = List[startIndex];
                    Thread.Sleep(500);
                    if (!doScroll)
                        break;

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ScrollIntoView(item);
                    }));

                    startIndex--;
                } while (startIndex >= 0);

                scrollTask = null;
            });
        }

        /// <summary>
        /// Returns null for any sender that is not a SurfaceThumb.
        /// </summary>
        private static OrderableListBox FindList(object sender)
        {
            if (!(sender is SurfaceThumb thumb))
                return null;

            return thumb.FindVisualParent<OrderableListBox>();
        }

        private static void SetDragCursorTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(DragCursorTemplateProperty, value);
        }

        /// <summary>
        /// Acts only when a ListBoxItem is locked, not unlocked; if that item's data is the one
        /// being dragged, the drag is canceled.
        /// </summary>
        private static void OnLockChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ListBoxItem item))
                return;

            if (!(e.NewValue is bool) || !(bool)e.NewValue)
                return;

            var parent = item.FindVisualParent<OrderableListBox>();

            if (parent?.dragCursor != null && parent.dragCursor.Data == item.DataContext)
                SurfaceDragDrop.CancelDragDrop(parent.dragCursor);
        }

        /// <summary>
        /// Stores the caller's template in InnerItemTemplate and always returns the cached
        /// draggable template as the effective ItemTemplate.
        /// </summary>
        private static object CoerceItemTemplate(DependencyObject d, object baseValue)
        {
            OrderableListBox list = (OrderableListBox)d;

            list.InnerItemTemplate = baseValue as DataTemplate;

            return list.GetOverrideItemTemplate();
        }

        /// <summary>
        /// Ignored during a drag. In Single mode the list switches to Multiple and saves the old
        /// mode so OnSelectionChanged can restore it later; a mode outside the three handled values
        /// throws.
        /// </summary>
        private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var list = sender as OrderableListBox;

            if (list == null) return;

            if (list.dragCursor != null) return;

            switch (list.SelectionMode)
            {
                case SelectionMode.Single:
                    list.selectionModeBkp = list.SelectionMode;
                    list.SelectionMode = SelectionMode.Multiple;
                    list.SetSelectedItems(list.List);
                    break;
                case SelectionMode.Multiple:
                case SelectionMode.Extended:
                    list.SetSelectedItems(list.List);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(SelectionMode));
            }

            e.Handled = true;
            Keyboard.Focus(list);
        }

        /// <summary>
        /// Copies the selection first, because removing items from the list changes SelectedItems
        /// while it is being enumerated. Locked items and items that have no container are left in
        /// place.
        /// </summary>
        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var list = sender as OrderableListBox;

            if (list == null || list.SelectedItems.Count == 0) return;

            if (list.dragCursor != null)
                return;

            List<object> removeItems = new List<object>(list.SelectedItems.Count);

            foreach (var item in list.SelectedItems)
                removeItems.Add(item);

            foreach (var item in removeItems)
            {
                var container = list.ItemContainerGenerator.ContainerFromItem(item);
                if (container == null) continue;

                if (!GetLockItem(container))
                    list.List.Remove(item);
            }
        }
    }

    /// <summary>
    /// Turns a Thickness into a margin offset by it, with the right side fixed at 4. Example: 1 on
    /// every side gives 4, 3, 4, 3. Any other input yields UnsetValue, and converting back is not
    /// supported.
    /// </summary>
    internal class ThumbMarginCompensator : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Thickness))
                return DependencyProperty.UnsetValue;

            Thickness thickness = (Thickness)value;
            return new Thickness(5 - thickness.Left, 4 - thickness.Top, 4, 4 - thickness.Bottom);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
