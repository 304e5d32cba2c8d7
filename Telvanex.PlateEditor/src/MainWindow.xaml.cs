/*
 * Code-behind of the main window. It gives the view model to the view as data context and routes
 * the New, Open and Save commands through the view model. It also keeps the plate tree's selection
 * in step with the view model and the plate view. Closing uses a two-flag handshake: the first
 * close is cancelled while the view model asks about unsaved changes, and the confirmed callback
 * then closes again with the bypass flag set. Modal dialogs are shown on an overlay that is
 * registered under a key once the window has loaded.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Telvanex.PlateEditor.Commands;
using Telvanex.PlateEditor.Controls;
using Telvanex.PlateEditor.DataTypes;
using Telvanex.PlateEditor.Properties;
using Telvanex.Base.Controls;
using Telvanex.Shared.Extensions;

namespace Telvanex.PlateEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Key under which the overlay is registered in Window_Loaded; MainWindowVM shows its
        /// dialogs under the same key.
        /// </summary>
        public const string OVERLAY_KEY = "MainWindowOverlay";

        /// <summary>
        /// True while an unsaved-changes question is pending, so any further close attempt is
        /// cancelled without asking again.
        /// </summary>
        private bool closeRequested = false;
        /// <summary>
        /// True only during the Close call in ConfirmedClose, so Window_Closing lets that one close
        /// through.
        /// </summary>
        private bool closeConfirmed = false;

        private readonly MainWindowVM vm = new MainWindowVM();

        public MainWindow() {
            DataContext = vm;
            vm.PropertyChanged += Vm_PropertyChanged;
            InitializeComponent();

            RegisterCommandBindings();
        }

        private void RegisterCommandBindings() {
            CommandBindings.Add(new CommandBinding(vm.NewCmd, CustomCommand_Executed, CustomCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(vm.OpenCmd, CustomCommand_Executed, CustomCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(vm.SaveCmd, CustomCommand_Executed, CustomCommand_CanExecute));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // The overlay must be registered before OnStart, because the start dialog is shown on
            // it.
            ModalOverlayManager.Instance.Register(OVERLAY_KEY, modalContentOverlay, null);
            vm.OnStart();
        }

        /// <summary>
        /// Selects each tree item created after the window has loaded, such as a newly added layer
        /// or shape; items built during the first load are left unselected.
        /// </summary>
        private void TreeViewItem_Loaded(object sender, RoutedEventArgs e) {
            if (IsLoaded) {
                (sender as TreeViewItem).IsSelected = true;
            }
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(MainWindowVM.Plate)) {
                SelectRoot();
            }
        }

        private void SelectRoot() {
            // Deferred to ContextIdle so the tree has generated containers for the new plate
            // before index 0 is looked up; earlier the container can still be null.
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle,
                new Action(() => {
                    var treeViewItem = plateStructure.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                    if (treeViewItem != null) {
                        treeViewItem.IsSelected = true;
                    }
                }));
        }
        private void PlateStructure_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            vm.OnSelectedItemChanged(sender, e);
        }

        /// <summary>
        /// When OnDiscard returns true (no plate, or no changes), the close goes ahead. Otherwise
        /// the close is cancelled, and the dialog's answer later calls ConfirmedClose or
        /// CancelClose. Settings are saved in every branch, even when the close is cancelled.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            if (closeConfirmed) {
                Settings.Default.Save();
                return;
            } else if (closeRequested || !vm.OnDiscard(ConfirmedClose, CancelClose)) {
                closeRequested = true;
                e.Cancel = true;
            }
            Settings.Default.Save();
        }

        private void CancelClose() {
            closeRequested = false;
        }

        /// <summary>
        /// The flags are reset after Close returns, so a later close starts the handshake from the
        /// beginning.
        /// </summary>
        private void ConfirmedClose() {
            closeConfirmed = true;
            Close();
            closeConfirmed = false;
            closeRequested = false;
        }

        private void plateView_PatternClicked(object sender, Controls.PlateView.PatternClickedEventArgs e) {
            var treeViewItem = plateStructure.FindFirstChild((TreeViewItem item) => item.DataContext == e.Pattern);
            if (treeViewItem != null) {
                treeViewItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Disables every custom command while any dialog sits in the overlay; otherwise it defers
        /// to the command's own CanExecute.
        /// </summary>
        private void CustomCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            if (e.Handled) {
                return;
            }
            e.Handled = true;
            e.ContinueRouting = false;
            e.CanExecute = !(modalContentOverlay?.Children.Count > 0) && e.Command.CanExecute(e.Parameter);
        }
        private void CustomCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            if (e.Handled) {
                return;
            }
            e.Command.Execute(e.Parameter);
        }
        
        private void ExitCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            if (e.Handled) {
                return;
            }
            Close();
        }

        private void AboutCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            if (e.Handled) {
                return;
            }
            var aboutVM = new AboutDialogVM();
            var aboutWindow = new AboutDialog(aboutVM);
            // ShowOverlay returns the dialog's result, so it is called on a worker task to keep
            // this handler from waiting on it.
            Task.Run(() => {
                return ModalOverlayManager.Instance.ShowOverlay(OVERLAY_KEY, aboutWindow, aboutVM);
            });
        }

    }
}
