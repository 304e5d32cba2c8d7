/*
 * Runs worktable initialization as a three-step script: reading the hardware state, initializing
 * the hardstops, and configuring the worktable without defaults. The view model listens to each
 * action's IsActive and IsReady changes and tracks the running action for the view. It starts the
 * first and last actions itself and closes the dialog once the last action becomes inactive.
 * Cancel is hidden and disabled, and OK appears only after an action has started and none is
 * active.
 */
using Telvanex.Actions;
using Telvanex.Actions.InitializeHardware;
using System;
using System.ComponentModel;
using System.Linq;

namespace Telvanex.Controls.Dialogs
{
    // ViewModel for the WorktableInitDialog.
    // The corresponding UserControl is defined in WorktableInitDialog.xaml.

    public class WorktableInitDialogVM : IModalContentManager, INotifyPropertyChanged
    {
        private bool actionStarted;

        public ScriptVM ScriptVm { get; }

        public WorktableInitDialogVM(Environment e)
        {
            // The same instance goes to both the read action and the hardstop action.
            var stateInfo = new HardstopStateInfo();
            ScriptVm = new ScriptVM(new Script(0, "Worktable Init", null,
                new ActionBase[]
                {
                    new ReadHwState(stateInfo),
                    new HardstopInit(stateInfo),
                    new ConfigureWorktable(loadDefault: false)
                }, null), e, false);
            // Handlers are attached before Activate, so changes raised by activation reach
            // Action_PropertyChanged.
            foreach (ActionBase action in ScriptVm.Actions)
            {
                action.PropertyChanged += Action_PropertyChanged;
            }
            ScriptVm.Activate();
        }

        private void Action_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsActive")
            {
                ActionBase action = (ActionBase)sender!;
                if (action.IsActive)
                {
                    if (ActiveAction != sender)
                    {
                        ActiveAction = sender;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveAction)));
                    }

                    // Only the first and last actions are executed from here; a middle action that
                    // becomes active only updates ActiveAction. Dispatcher.Invoke runs the command
                    // on the UI thread and waits for it to return.
                    if (action == ScriptVm.Actions.First())
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() => action.ExecuteCmd.Execute(null));
                        return;
                    }
                    if(action == ScriptVm.Actions.Last())
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() => action.ExecuteCmd.Execute(null));
                        return;
                    }
                }
                else
                {
                    // If the active Action is the last of the script and has just become inactive.
                    if(ActiveAction == ScriptVm.Actions.Last())
                    {
                        // Setting ActiveAction to null makes ShowModalDialogTrue true, since
                        // actionStarted was set earlier. All handlers are then detached before the
                        // close request, so later action changes no longer reach this dialog.
                        ActiveAction = null;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveAction)));
                        foreach (ActionBase a in ScriptVm.Actions)
                        {
                            a.PropertyChanged -= Action_PropertyChanged;
                        }
                        CloseRequested?.Invoke(true);
                    } 
                }
            }
            else if (e.PropertyName == "IsReady")
            {
                ActionBase action = (ActionBase)sender!;
                if (action.IsReady) // wait for execution to start so progress bar etc. are shown
                {
                    // Once set, this flag is never cleared, so it records that at least one action
                    // has started.
                    actionStarted = true;
                    if (ActiveAction != sender)
                    {
                        ActiveAction = sender;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveAction)));
                    }
                    // An empty property name signals that every property changed, so bindings
                    // re-read ShowModalDialogTrue and the other button properties.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("")); // to update buttons
                }
            }
        }

        public object? ActiveAction { get; private set; }

        // Interface methods below
        public bool ShowModalDialogTrue => actionStarted && ActiveAction == null;
        public string ContentForModalDialogTrue => "OK";
        public string ContentForModalDialogFalse => "Cancel";
        public bool ShowModalDialogFalse => false;
        public bool IsModalDialogTrueEnabled => true;
        public bool IsModalDialogFalseEnabled => false;
        public bool IsModalDialogTrueDefault => false;

        public void ModalDialogCancelled()
        {
            // Prevent abort while withdrawing etc.
        }

        public event Action<bool>? CloseRequested;
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
