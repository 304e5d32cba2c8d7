/*
 * A WPF control that edits an ordered list of wash steps for the worktable's right plate. The
 * constructor builds fixed well definitions, and the preset methods fill the step list bound to
 * washStepList with ready-made sequences. Steps reach the list in two ways: a Copy drag from a
 * plate presenter, which calls the view model's TryGetWashStep, or a Move drag inside the list to
 * reorder it. Both paths share the adorner fields, which InitializeAdornerLayer sets and a finish
 * method clears after the blocking DoDragDrop call returns. startIndex carries the dragged item's
 * position from the drag start to washStepList_Drop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Telvanex.Base.Plates;
using Telvanex.Controls;
using Telvanex.Shared.Extensions;
using Telvanex.Shared.Units;
using Telvanex.Utilities;
using Telvanex.Worktable;
using Point = System.Windows.Point;

namespace Telvanex.Tools {
    /// <summary>
    /// Logica di interazione per WashTool.xaml
    /// </summary>
    public partial class WashTool : UserControl {
        /// <summary>
        /// OnUnload restores overrideCursorBkp only while Mouse.OverrideCursor still equals this
        /// value.
        /// </summary>
        private static readonly Cursor OVERRIDE_CURSOR = Cursors.None;

        #region Parameters

        /// <summary>
        /// These three fields hold a pending plate-presenter drag: the pressed element, its input
        /// device and the window-relative press point. Mouse down sets them, and they are cleared
        /// once a drag actually starts.
        /// </summary>
        private InputDevice dragDevice = null;
        private Point? dragStartPoint = null;
        private FrameworkElement prepareDragElement = null;
        private Cursor overrideCursorBkp;
        private Point startPoint;
        private DragAdorner dragAdorner;
        /// <summary>
        /// Mouse position relative to `tool` when the adorner was created; UpdateDragAdorner moves
        /// the adorner by the mouse's offset from this point.
        /// </summary>
        private Point ptMouseDown;
        private AdornerLayer adornerLayer = null;
        /// <summary>
        /// Index of the step being moved inside the list, or -1 when no in-list source is known. A
        /// Copy drop sets it to the appended item's index.
        /// </summary>
        private int startIndex = -1;
        /// <summary>
        /// ListBox holding the item in a Move drag; UpdateDragAdorner reads the item's container
        /// from it.
        /// </summary>
        private ListBox WashPlateList = null;
        private FrameworkElement SourceOfDataBeingDragged = null;
        private FrameworkElement draggedVisualCursor = null;
        private Worktable.Worktable worktable;
        /// <summary>
        /// Cached reference to the collection bound as washStepList.ItemsSource, so ClearList and
        /// the preset methods edit what the list shows.
        /// </summary>
        private IList List;

        #region Wells

        /// <summary>
        /// Rows share a plate Y (C 15.8, B 42.8, A 69.8 mm) and columns an X (23.5, 50.5, 77.5,
        /// 104.5 mm, 27 mm apart); the Point arguments step by 27 as well.
        /// </summary>
        private UserPlateWashWell C2well;
        private UserPlateWashWell C4well;
        private UserPlateWashWell B2well;
        private UserPlateWashWell B4well;

        private UserPlateWashWell A1well;
        private UserPlateWashWell A2well;
        private UserPlateWashWell A3well;
        private UserPlateWashWell A4well;

        #endregion

        #endregion

        /// <summary>
        /// worktable.RightPlate must be set before this runs, because InitializeWashWells reads its
        /// name for every well.
        /// </summary>
        public WashTool(Worktable.Worktable worktable) {
            InitializeComponent();
            this.worktable = worktable;
            restorePosition.Visibility = Visibility.Hidden;
            InitializeWashWells();
        }

        /// <summary>
        /// Each Loaded event replaces the whole list with the nose-cleaning preset, discarding any
        /// earlier edits.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            InitializeWashStepsForNoseCleaning();
        }

        private void ClearList(object sender, RoutedEventArgs e) {
            List.Clear();
        }

        /// <summary>
        /// Each well is a 9 x 9 mm ellipse on the right plate with a label, a Point and a
        /// millimetre plate position. The wells are created once and reused by every step built
        /// from them.
        /// </summary>
        private void InitializeWashWells() {
            C2well = new UserPlateWashWell(worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9),
                Length.FromMillimeter(9))), "C2", new Point(46, 65), new PlatePos2D(Length.FromMillimeter(50.5), Length.FromMillimeter(15.8)));
            C4well = new UserPlateWashWell(worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9),
                Length.FromMillimeter(9))), "C4", new Point(100, 65), new PlatePos2D(Length.FromMillimeter(104.5), Length.FromMillimeter(15.8)));
            B2well = new UserPlateWashWell(worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9),
                Length.FromMillimeter(9))), "B2", new Point(46, 38), new PlatePos2D(Length.FromMillimeter(50.5), Length.FromMillimeter(42.8)));
            B4well = new UserPlateWashWell(worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9),
                Length.FromMillimeter(9))), "B4", new Point(100, 38), new PlatePos2D(Length.FromMillimeter(104.5), Length.FromMillimeter(42.8)));

            A1well = new UserPlateWashWell(worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9),
                Length.FromMillimeter(9))), "A1", new Point(19, 11), new PlatePos2D(Length.FromMillimeter(23.5), Length.FromMillimeter(69.8)));
            A2well = new UserPlateWashWell(worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9),
                Length.FromMillimeter(9))), "A2", new Point(46, 11), new PlatePos2D(Length.FromMillimeter(50.5), Length.FromMillimeter(69.8)));
            A3well = new UserPlateWashWell(worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9),
                Length.FromMillimeter(9))), "A3", new Point(73, 11), new PlatePos2D(Length.FromMillimeter(77.5), Length.FromMillimeter(69.8)));
            A4well = new UserPlateWashWell(worktable.RightPlate.Name, new Ellipse(new Size2D(Length.FromMillimeter(9),
                Length.FromMillimeter(9))), "A4", new Point(100, 11), new PlatePos2D(Length.FromMillimeter(104.5), Length.FromMillimeter(69.8)));

        }

        /// <summary>
        /// Unlike AddTipWashingSteps, this casts ItemsSource straight to IList, so the binding must
        /// already supply a list. It builds three 15-minute steps: A1 and A2 at 0 mbar, then A3 at
        /// 200 mbar.
        /// </summary>
        public void InitializeWashStepsForNoseCleaning() {
            List = (IList)washStepList.ItemsSource;
            List.Clear();
            var step = new WashToolVM.WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)),
                                               new QuantifiedValueTime("Duration", Time.FromMinutes(15)),
                                               A1well,
                                               worktable.RightPlate as IWashPlate,
                                               PlateLocation.Right);
            List.Add(step);
            step = new WashToolVM.WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)),
                                           new QuantifiedValueTime("Duration", Time.FromMinutes(15)),
                                           A2well,
                                           worktable.RightPlate as IWashPlate,
                                           PlateLocation.Right);
            List.Add(step);
            step = new WashToolVM.WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(200)),
                                           new QuantifiedValueTime("Duration", Time.FromMinutes(15)),
                                           A3well,
                                           worktable.RightPlate as IWashPlate,
                                           PlateLocation.Right);
            List.Add(step);
        }

        /// <summary>
        /// Replaces the list with five 10-second steps at 0 mbar in the order C4, B4, A4, C2, B2.
        /// It goes through GetOrCreateWashStepList, so it also works when ItemsSource is not yet an
        /// editable list.
        /// </summary>
        public void AddTipWashingSteps() {
            List = GetOrCreateWashStepList();
            List.Clear();
            var step = new WashToolVM.WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)),
                                               new QuantifiedValueTime("Duration", Time.FromSeconds(10)),
                                               C4well,
                                               worktable.RightPlate as IWashPlate,
                                               PlateLocation.Right);
            List.Add(step);
            step = new WashToolVM.WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)),
                                           new QuantifiedValueTime("Duration", Time.FromSeconds(10)),
                                           B4well,
                                           worktable.RightPlate as IWashPlate,
                                           PlateLocation.Right);
            List.Add(step);
            step = new WashToolVM.WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)),
                                           new QuantifiedValueTime("Duration", Time.FromSeconds(10)),
                                           A4well,
                                           worktable.RightPlate as IWashPlate,
                                           PlateLocation.Right);
            List.Add(step);
            step = new WashToolVM.WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)),
                                           new QuantifiedValueTime("Duration", Time.FromSeconds(10)),
                                           C2well,
                                           worktable.RightPlate as IWashPlate,
                                           PlateLocation.Right);
            List.Add(step);
            step = new WashToolVM.WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(0)),
                                           new QuantifiedValueTime("Duration", Time.FromSeconds(10)),
                                           B2well,
                                           worktable.RightPlate as IWashPlate,
                                           PlateLocation.Right);
            List.Add(step);
        }

        /// <summary>
        /// An existing IList is reused as is. Any other sequence is copied into a new
        /// ObservableCollection, keeping only WashStep items, and that collection becomes the
        /// ItemsSource. A null ItemsSource yields an empty collection.
        /// </summary>
        private IList GetOrCreateWashStepList() {
            if (washStepList.ItemsSource is IList list) {
                List = list;
                return list;
            }

            var steps = new System.Collections.ObjectModel.ObservableCollection<WashToolVM.WashStep>();
            if (washStepList.ItemsSource is IEnumerable enumerable) {
                foreach (var item in enumerable) {
                    if (item is WashToolVM.WashStep washStep) {
                        steps.Add(washStep);
                    }
                }
            }

            // Rebinding to the ObservableCollection lets later Add and Clear calls show up in the
            // list.
            washStepList.ItemsSource = steps;
            List = steps;
            return steps;
        }

        #region Drag and Drop

        /// <summary>
        /// Only records where the press happened; the drag itself is decided on the following mouse
        /// moves.
        /// </summary>
        private void PlatePresenter_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            PrepareDragDropFromPlatePresenter(e.OriginalSource, e.Device, Mouse.GetPosition(null));
        }

        private void PlatePresenter_PreviewMouseMove(object sender, MouseEventArgs e) {
            if (e.LeftButton != MouseButtonState.Pressed) {
                return;
            }

            // The move is marked handled only when a drag was actually started and finished.
            e.Handled = TryStartDragDropFromPlatePresenter(e.OriginalSource, e.Device, e.GetPosition(null));
        }

        private void PrepareDragDropFromPlatePresenter(object sender, InputDevice device, Point eventPosition) {
            prepareDragElement = sender as FrameworkElement;
            dragDevice = device;
            dragStartPoint = eventPosition;
        }

        /// <summary>
        /// Items whose type name is WashStep are painted through the "cursorTemplateDnD" template
        /// at 150 x 25. Anything else is painted directly as a ListBoxItem at 280 x 75. The
        /// returned layer may be null if dragSource has no adorner layer.
        /// </summary>
        private AdornerLayer InitializeAdornerLayer(FrameworkElement dragSource, object itemToDrag) {
            VisualBrush brush;
            Size adornerSize;
            if (itemToDrag.GetType().Name == "WashStep") {
                ContentControl dragDub = new ContentControl {
                    Content = itemToDrag,
                    Template = TryFindResource("cursorTemplateDnD") as ControlTemplate,
                    DataContext = itemToDrag,
                    Opacity = 0.8,
                    MinHeight = 25,
                    MaxHeight = 25,
                    MinWidth = 130,
                };
                adornerSize = new Size(150, 25);
                brush = new VisualBrush(dragDub);
            } else {
                brush = new VisualBrush(itemToDrag as ListBoxItem);
                adornerSize = new Size(280, 75);
            }

            dragAdorner = new DragAdorner(dragSource, adornerSize, brush) {
                Opacity = 0.8,
            };

            // With no layer the adorner is never shown, and the finish methods have nothing to
            // remove.
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(dragSource);
            adornerLayer?.Add(dragAdorner);
            // The press point is captured here so that offsets computed during the drag start at
            // zero.
            ptMouseDown = MouseUtilities.GetMousePosition(tool);
            return adornerLayer;
        }

        /// <summary>
        /// A drag starts only for the device that pressed and only once the pointer passes the
        /// system drag distance. For example, with press (100,100) and thresholds of 4, a move to
        /// (103,102) returns false, while (106,100) continues.
        /// </summary>
        private bool TryStartDragDropFromPlatePresenter(object sender, InputDevice device, Point eventPosition) {
            if (prepareDragElement == null || dragDevice == null || dragStartPoint == null) {
                return false;
            }

            if (dragDevice != device) {
                return false;
            }

            if (!(Math.Abs(eventPosition.X - dragStartPoint.Value.X) > SystemParameters.MinimumHorizontalDragDistance
                  || Math.Abs(eventPosition.Y - dragStartPoint.Value.Y) > SystemParameters.MinimumVerticalDragDistance)) {
                  return false;
            }

            // The enclosing ListBoxItem, or else the pressed element, becomes the drag cursor; its
            // DataContext identifies the dragged item to the view model.
            draggedVisualCursor = prepareDragElement.FindVisualParent<ListBoxItem>() ?? prepareDragElement;
            // The pending state is cleared before the drag so the same press cannot start a second
            // drag. This also happens when the view model later finds no step.
            CleanupPreparedDragDrop();

            SourceOfDataBeingDragged = sender as FrameworkElement;

            object platePresenterDataContext = null;
            PlatePresenter presenter = SourceOfDataBeingDragged?.FindVisualParent<PlatePresenter>();
            if (presenter != null) {
                platePresenterDataContext = presenter.DataContext;

                // The view model maps the item and the presenter's DataContext to a WashStep. When
                // it finds none, no drag runs and false is returned.
                if (((WashToolVM)DataContext).TryGetWashStep(draggedVisualCursor.DataContext, platePresenterDataContext,
                        out WashToolVM.WashStep source)) {

                    adornerLayer = InitializeAdornerLayer(SourceOfDataBeingDragged, source);

                    DataObject data = new DataObject("object", source);
                    // DoDragDrop blocks until the drop or cancel. The Copy effect is what makes
                    // washStepList_Drop append the step.
                    DragDrop.DoDragDrop(SourceOfDataBeingDragged, data, DragDropEffects.Copy);
                    FinishDragOperationPlate();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the plate-drag state; the list-drag state is cleared by FinishDragOperationList.
        /// </summary>
        private void FinishDragOperationPlate() {
            if (adornerLayer != null) {
                adornerLayer.Remove(dragAdorner);
                dragAdorner = null;
            }
            adornerLayer = null;
            SourceOfDataBeingDragged = null;
            draggedVisualCursor = null;
        }

        private void FinishDragOperationList() {
            adornerLayer?.Remove(dragAdorner);
            dragAdorner = null;
            adornerLayer = null;
            WashPlateList = null;
        }

        private void CleanupPreparedDragDrop() {
            prepareDragElement = null;
            dragDevice = null;
            dragStartPoint = null;
        }

        /// <summary>
        /// startPoint comes from washStepList_PreviewMouseLeftButtonDown, so the threshold is
        /// measured from the last left press.
        /// </summary>
        private void washStepList_MouseMove(object sender, MouseEventArgs e) {
            Point point = e.GetPosition(null);
            Vector diff = startPoint - point;

            if (e.LeftButton == MouseButtonState.Pressed) {
                // Check if the mouse has moved a significant distance to start a drag operation.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance) {
                    // Get the source ListBoxItem that is being dragged.
                    ListBoxItem listBoxItem = FindAnchestor<ListBoxItem>((DependencyObject)e.OriginalSource);
                    // A press outside any item (empty space, the scrollbar) starts no drag.
                    if (listBoxItem == null) return;
                    // startIndex is looked up in washStepList.Items, so a Move drag assumes the
                    // found ListBox is washStepList.
                    WashPlateList = FindAnchestor<ListBox>(listBoxItem);

                    // For non-ListBox, but for example ListView, get the item yourself.
                    object item = WashPlateList.ItemContainerGenerator.ItemFromContainer(listBoxItem);
                    if (item == null) return;

                    startIndex = washStepList.Items.IndexOf(item);

                    DataObject data = new DataObject("object", item);

                    // An adorner that is still present is reused rather than created a second
                    // time.
                    if (adornerLayer == null) {
                        adornerLayer = InitializeAdornerLayer(WashPlateList, listBoxItem);
                    }

                    // The Move effect tells UpdateDragAdorner to place the adorner from startIndex
                    // and WashPlateList.
                    DragDrop.DoDragDrop(listBoxItem, data, DragDropEffects.Move);

                    FinishDragOperationList();

                }
            }
        }

        /// <summary>
        /// Puts back a cursor override this control replaced, then lets the view model release its
        /// resources.
        /// </summary>
        private void OnUnload(object sender, RoutedEventArgs args) {
            if (Mouse.OverrideCursor == OVERRIDE_CURSOR) {
                Mouse.OverrideCursor = overrideCursorBkp;
                overrideCursorBkp = null;
            }
            ((WashToolVM)DataContext).Cleanup();
        }

        #endregion

        private void EditableProperty_Click(object sender, RoutedEventArgs e) {
            e.Handled = ShowNumberPad(sender);
        }


        /// <summary>
        /// Only elements bound to a QuantifiedValue, such as a step's pressure or duration, open
        /// the number pad. The click counts as handled only in that case.
        /// </summary>
        private bool ShowNumberPad(object sender) {
            if (sender is FrameworkElement element && element.DataContext is QuantifiedValue quantifiedValue) {
                NumberPadManager.RaiseNumberPadEvent(this, (FrameworkElement)sender, quantifiedValue, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Values that are not bool are ignored.
        /// </summary>
        private void WashStepList_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (!(e.NewValue is bool)) { return; }

            // Highlight selected item when user input of Usercontrol gets lost
            if ((bool)e.NewValue) {
                // On re-enable, every step still flagged IsWashing is cleared and selected, so the
                // last flagged step keeps the selection.
                for (int i = 0; i < washStepList.Items.Count; i++) {
                    if (((WashToolVM.WashStep)(washStepList.Items[i])).IsWashing) {
                        ((WashToolVM.WashStep)(washStepList.Items[i])).IsWashing = false;
                        washStepList.SelectedIndex = i;
                    }
                }
            } else {
                // Disabling the list drops the selection.
                washStepList.UnselectAll();
            }
        }
      
        #region DragDropHelper


        /// <summary>
        /// Checks current itself first, then its visual parents, and returns null at the tree root.
        /// </summary>
        private static T FindAnchestor<T>(DependencyObject current)
            where T : DependencyObject {
            do {
                if (current is T) {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            } while (current != null);
            return null;
        }

        private void washStepList_DragEnter(object sender, DragEventArgs e) {
            // Data without the "object" format, or events raised by a child of the list rather
            // than the list itself, get no drop effect. The adorner is still shown.
            if (!e.Data.GetDataPresent("object") || sender != e.Source) {
                e.Effects = DragDropEffects.None;
            }
            if (dragAdorner != null) {
                UpdateDragAdorner(e);
                dragAdorner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Hides the adorner while the pointer is outside the list and clears any global cursor
        /// override.
        /// </summary>
        private void washStepList_DragLeave(object sender, DragEventArgs e) {
            Mouse.OverrideCursor = null;
            if (dragAdorner != null) {
                dragAdorner.Visibility = Visibility.Collapsed;
            }
        }

        private void washStepList_DragOver(object sender, DragEventArgs e) {
            if (dragAdorner != null) {
                UpdateDragAdorner(e);
            }
        }

        private void washStepList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            startPoint = e.GetPosition(null);
        }

        /// <summary>
        /// A Copy drop appends the step and sets startIndex to its index, so the shifting below
        /// moves it like an in-list drag. Dropping on empty space keeps it at the end. Dropping on
        /// an item moves the source into that item's slot.
        /// </summary>
        private void washStepList_Drop(object sender, DragEventArgs e) {
            int targetIndex;
            WashToolVM.WashStep source;

            if (e.Data.GetDataPresent("object") && sender == e.Source) {
                source = e.Data.GetData("object") as WashToolVM.WashStep;
                IList itemList = (IList)washStepList.ItemsSource;

                targetIndex = -1;
                ListBox targetList = sender as ListBox;
                ListBoxItem targetListBoxItem = FindAnchestor<ListBoxItem>((DependencyObject)e.OriginalSource);
                // Example: [a,b,c] plus a copy s gives startIndex 3 and [a,b,c,s]; a drop on b
                // then shifts s up to index 1, giving [a,s,b,c].
                if (e.Effects == DragDropEffects.Copy) {
                    startIndex = itemList.Count;
                    itemList.Add(source);
                }

                if (targetList != null) {
                    // The step is selected before it is moved; selection follows the item, not the
                    // index.
                    targetList.SelectedItem = source;
                }

                // The early return also skips the startIndex reset at the end of the method.
                if (targetListBoxItem == null) {
                    // When on empty space in list, paste item at the end
                    e.Effects = DragDropEffects.None;
                    return;
                } else {
                    object item = washStepList.ItemContainerGenerator.ItemFromContainer(targetListBoxItem);
                    targetIndex = itemList.IndexOf(item);
                }

                // Shift items if drag is drag & drop from inside list
                if (startIndex >= 0 && targetIndex >= 0) {
                    // Moving down swaps the item one slot at a time. From [a,b,c] with start 0 and
                    // target 2: first [b,a,c], then [b,c,a].
                    if (targetIndex > startIndex) {
                        for (int i = startIndex; i < targetIndex; i++) {
                            var item = itemList[i + 1];
                            itemList.RemoveAt(i + 1);
                            itemList.Insert(i, item);
                        }
                    } else if (targetIndex < startIndex) {
                        // Moving up swaps toward the front the same way, leaving the old target
                        // item one slot lower.
                        for (int i = startIndex; i > targetIndex; i--) {
                            var item = itemList[i - 1];
                            itemList.RemoveAt(i - 1);
                            itemList.Insert(i, item);
                        }
                    }
                }
            }
            // Reset so the next drop is not treated as coming from an earlier index.
            startIndex = -1;
        }

        /// <summary>
        /// While over a plate presenter, the adorner is shown and follows the pointer, as it does
        /// over the list.
        /// </summary>
        private void PlatePresenter_PreviewDragEnter(object sender, DragEventArgs e) {
            if (dragAdorner != null) {
                UpdateDragAdorner(e);
                dragAdorner.Visibility = Visibility.Visible;
            }
        }

        private void PlatePresenter_PreviewDragOver(object sender, DragEventArgs e) {
            if (dragAdorner != null) {
                UpdateDragAdorner(e);
            }
        }

        /// <summary>
        /// left is the pointer's X shift since the press, and top is the dragged element's own Y
        /// plus the pointer's Y shift. For example, with an item at Y 50 and a move from (10,20) to
        /// (40,80), the offsets are left 30, top 110. Other effects leave the adorner where it is.
        /// </summary>
        private void UpdateDragAdorner(DragEventArgs e) {
            Point ptMouse = MouseUtilities.GetMousePosition(tool);
            if (e.Effects == DragDropEffects.Move) {
                Point offsetPoint = ((ListBoxItem)WashPlateList.ItemContainerGenerator.ContainerFromIndex(startIndex)).TranslatePoint(new Point(), WashPlateList);
                double left = ptMouse.X - ptMouseDown.X;
                double top = offsetPoint.Y + ptMouse.Y - ptMouseDown.Y;
                dragAdorner.SetOffsets(left, top);
            } else {
                if (e.Effects == DragDropEffects.Copy) {
                    // In a Copy drag, the cursor element's point (0,17), taken relative to the
                    // drag source, supplies the base Y.
                    Point offsetPoint = draggedVisualCursor.TranslatePoint(new Point(0, 17), SourceOfDataBeingDragged);
                    double left = ptMouse.X - ptMouseDown.X;
                    double top = offsetPoint.Y + ptMouse.Y - ptMouseDown.Y;
                    dragAdorner.SetOffsets(left, top);
                }
            }
        }
        #endregion

    }
}
