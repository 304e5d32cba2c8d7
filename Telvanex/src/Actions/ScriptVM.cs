/*
 * Runs a script's actions as an ordered sequence. The constructor numbers each action and wires
 * its execute, skip and request commands. Activate loads the first action. Executing an action
 * runs it, ends it and loads the next one; after the last action it either raises UnloadRequested
 * or starts again at the first. Action UI work is marshalled to the application dispatcher through
 * ExecuteInUI, while the rest runs on thread-pool threads. The shared state is each action's
 * IsActive/IsReady flags plus CanUnload and Error, and a failure clears every action's flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Packaging;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telvanex.Base.Controls;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using log4net;

namespace Telvanex.Actions;

public class ScriptVM : INotifyPropertyChanged, IErrorProvider
{
    private bool canUnload;
    private Exception error;

    private readonly ILog logger;
    private readonly Dispatcher dispatcher;
    private readonly bool delayTransitions;
    private readonly bool autoUnloadScript;
    private Environment environment;
    private readonly Script script;
    private bool canExecute;
    /// <summary>
    /// Stored by SetSpecificActionIndex and handed out once by GetSpecificActionIndex; nothing else
    /// in this class reads it.
    /// </summary>
    private int? specificActionIndex;

    public ScriptVM(Script s, Environment e, bool delayTransitions = true)
    {
        logger = LogManager.GetLogger("ScriptVM." + s.Name);
        this.environment = e;
        this.script = s;

        Name = s.Name;
        Actions = s.Actions;
        HelpTopic = s.HelpTopic;
        autoUnloadScript = s.AutoUnload;
        this.delayTransitions = delayTransitions;
        CanExecute = true;
        Category = s.Category;
        DisplayOrder = s.DisplayOrder;
        // Taken from Application.Current, so construction needs a running WPF application; every
        // later UI call of an action is marshalled to this dispatcher.
        dispatcher = Application.Current.Dispatcher;

        // Numbering starts at 1 and follows enumeration order, so three actions get 1, 2 and 3.
        uint i = 1;
        foreach (var a in Actions)
        {
            a.SequenceNumber = i++;
            // Execute and skip are queued to the thread pool with the action as state, so Execute
            // and the transition sleeps do not block the UI thread.
            a.ExecuteCmd = new DelegateCommand(_ =>
                ThreadPool.QueueUserWorkItem(AsyncExec, a));
            a.SkipCmd = new DelegateCommand(_ =>
                ThreadPool.QueueUserWorkItem(AsyncSkip, a));
            // Requests go through ChangeAction, which does nothing while an action is executing,
            // because CanUnload is false then.
            a.RequestExecutionCmd = new SwitchDelegateCommand(_ =>
                ChangeAction(a), false, dispatcher);
        }

        CanUnload = true;
        s.IsEnabledChanged += isEnabled =>
        {
            CanExecute = isEnabled;
        };
    }

    public string HelpTopic { get; }
    public bool HasHelpInformation => !string.IsNullOrEmpty(HelpTopic);

    /// <summary>
    /// Event raised when the script asks to be unloaded after its last action has completed.
    /// </summary>
    public event EventHandler UnloadRequested;

    public string Name { get; }
    public IEnumerable<ActionBase> Actions { get; }

    /// <summary>
    /// Gets and sets whether the user can execute this script.
    /// </summary>
    public bool CanExecute
    {
        get => canExecute;
        set
        {
            if (canExecute != value)
            {
                canExecute = value;
                OnPropertyChanged("CanExecute");
            }
        }
    }

    /// <summary>
    /// Gets and sets whether the user can leave the current page or whether the pages unloading logic is currently active.
    /// </summary>
    public bool CanUnload
    {
        get => canUnload;
        private set
        {
            if (canUnload == value)
            {
                return;
            }

            canUnload = value;
            OnPropertyChanged("CanUnload");
        }
    }


    public bool HasError => Error != null;

    public string ErrorMessage => Error?.Message;

    /// <summary>
    /// Gets the exception that occurred while running an action, or null if we are still in a valid state.
    /// </summary>
    public Exception Error
    {
        get => error;
        private set
        {
            if (error == value)
            {
                return;
            }

            error = value;
            OnPropertyChanged("Error");
            OnPropertyChanged("HasError");
            OnPropertyChanged("ErrorMessage");
        }
    }

    internal bool IsActive 
        => Actions.Any(a => a.IsActive);

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Gets the category of this script.
    /// </summary>
    public ScriptCategory Category { get; }

    public int DisplayOrder { get; }

    #region Methods

    /// <summary>
    /// Returns at once; the first action is prepared later on a pool thread.
    /// </summary>
    internal void Activate()
    {
        logger.Debug("Activating script");
        ActivateFirst();
    }

    /// <summary>
    /// Ends every active action, logging instead of propagating failures, and then clears both
    /// flags on all actions whether or not ending succeeded.
    /// </summary>
    internal void Unload()
    {
        foreach (var a in Actions)
        {
            if (a.IsActive)
            {
                try
                {
                    UnloadAction(a);
                }
                catch (Exception ex)
                {
                    logger.Warn("Could not unload action", ex);
                }
            }

            // Gewaltsam beenden
            a.IsActive = false;
            a.IsReady = false;
        }
    }

    /// <summary>
    /// Does nothing for a script without actions; otherwise loads the first action on a pool
    /// thread, after a 100 ms pause when transitions are delayed.
    /// </summary>
    private void ActivateFirst()
    {
        if (!Actions.Any())
        {
            return;
        }

        var first = Actions.First();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            if (delayTransitions)
            {
                Thread.Sleep(100);
            }

            LoadAction(first);
        });
    }

    #endregion
    #region Action handling

    /// <summary>
    /// Unloading runs on the caller's thread and loading is queued. If the unload fails, the error
    /// has already been recorded and the requested action is not loaded.
    /// </summary>
    private void ChangeAction(ActionBase a)
    {
        if (!CanUnload)
        {
            return;
        }

        if (!UnloadAnyAction()) return;
        ThreadPool.QueueUserWorkItem(_ => LoadAction(a));
    }

    /// <summary>
    /// Ends the action without executing it and then continues as if it had completed. If ending
    /// fails, the sequence stops at the error state.
    /// </summary>
    private void AsyncSkip(object o)
    {
        var a = o as ActionBase;
        logger.Debug("Skipping action: " + a.SequenceNumber + " " + a.Name + " (" + a + ")");
        try
        {
            UnloadAction(a);
        }
        catch (Exception exception)
        {
            OnExceptionInActionOccurred(exception, a);
            logger.Warn("Could not unload user interface", exception);
            return;
        }

        LoadNextAction(a);
    }

    private void AsyncExec(object o)
    {
        // Sets this pool thread's culture to invariant, so formatting and parsing inside Execute
        // does not follow the user's locale.
        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

        var a = o as ActionBase;
        logger.Debug("Executing action: " + a.SequenceNumber + " " + a.Name + " (" + a + ")");
        // Blocks ChangeAction during execution; the finally block restores it on every path,
        // including repeat and failure.
        CanUnload = false;

        try
        {
            ExecuteInUI(dispatcher, () => a.DoPrepareBusyUI(environment));
            // No other action is ready while this one runs; its own IsReady stays as LoadAction
            // left it.
            DisableOtherActions(a);
            a.Execute(environment);

            // A repeating action is prepared again in place without End being called, so the
            // sequence does not advance.
            if (a.RepeatThisAction)
            {
                LoadAction(a);
                return;     // Do not unload!
            }
        }
        catch (Exception exception)
        {
            logger.Warn("An error occurred while executing the action", exception);
            // An unload failure here is only logged, so Error reports the original exception from
            // Execute.
            try
            {
                UnloadAction(a);
            }
            catch (Exception ex)
            {
                logger.Warn("Could not unload user interface of action after error", ex);
            }

            OnExceptionInActionOccurred(exception, a);
            return;
        }
        finally
        {
            CanUnload = true;
        }

        try
        {
            UnloadAction(a);
        }
        catch (Exception exception)
        {
            OnExceptionInActionOccurred(exception, a);
            logger.Warn("Could not unload user interface", exception);
            return;
        }

        LoadNextAction(a);
    }


    /// <summary>
    /// The flag flips at the first non-repeatable action and stays set. For example, with A
    /// repeatable, B not and C active, A becomes ready and B does not. So only repeatable actions
    /// before the first non-repeatable one are offered besides the active one.
    /// </summary>
    private void EnableOtherActions(ActionBase activeAction)
    {
        bool afterActiveAction = false;
        foreach (var a in Actions)
        {
            if (!a.IsRepeatable)
            {
                afterActiveAction = true;
            }

            if (a != activeAction)
            {
                a.IsReady = !afterActiveAction;
            }
        }
    }

    /// <summary>
    /// Throws for an index outside the list. A valid index can still do nothing when CanUnload is
    /// false.
    /// </summary>
    internal void ActivateSpecificAction(int actionIndex)
    {
        if (actionIndex < 0 || actionIndex >= Actions.Count())
        {
            throw new ArgumentOutOfRangeException("actionIndex", "Invalid action index.");
        }

        var a = Actions.ElementAt(actionIndex);
        ChangeAction(a);
    }

    internal void SetSpecificActionIndex(int actionIndex)
    {
        specificActionIndex = actionIndex;
    }

    /// <summary>
    /// Reads and clears the index, so a second call returns null until it is set again.
    /// </summary>
    internal int? GetSpecificActionIndex()
    {
        var index = specificActionIndex;
        specificActionIndex = null;
        return index;
    }

    private bool UnloadAnyAction()
    {
        // SingleOrDefault assumes at most one active action; with more, it throws before the try
        // block.
        var a = Actions.SingleOrDefault(x => x.IsActive);
        if (a == null)
        {
            return true;
        }

        try
        {
            UnloadAction(a);
            return true;
        }
        catch (Exception exception)
        {
            OnExceptionInActionOccurred(exception, a);
            logger.Warn("Could not unload user interface", exception);
            return false;
        }
    }

    private void DisableOtherActions(ActionBase activeAction)
    {
        foreach (var a in Actions)
        {
            if (a != activeAction)
            {
                a.IsReady = false;
            }
        }
    }

    /// <summary>
    /// Loads the action that follows current in enumeration order. If current is not in Actions,
    /// nothing happens.
    /// </summary>
    private void LoadNextAction(ActionBase current)
    {
        logger.Debug("Loading action after " + current);

        // We assume the actions are ordered.
        var currentActionWasFound = false;
        foreach (var a in Actions)
        {
            if (currentActionWasFound)
            {
                LoadAction(a);
                return;
            }
            else if (a == current)
            {
                currentActionWasFound = true;
            }
        }

        // This was the last action, activate the first again
        if (currentActionWasFound)
        {
            // With auto-unload, the event replaces restarting; the owner is expected to react to
            // it.
            if (autoUnloadScript)
            {
                UnloadRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            else
            {
                ActivateFirst();
            }
        }

        return;
    }

    /// <summary>
    /// Clears Error, leaves only this action ready and prepares its UI on the dispatcher. If
    /// preparation fails, the error is recorded and IsActive is never set. After an optional 200 ms
    /// pause, the other actions are enabled, and IsActive is set last, so it only becomes true
    /// after the UI has been prepared.
    /// </summary>
    private void LoadAction(ActionBase a)
    {
        Error = null;
        DisableOtherActions(a);
        a.IsReady = true;
        try
        {
            ExecuteInUI(dispatcher, () => { a.DoPrepareUI(environment); });
        }
        catch (Exception ex)
        {
            OnExceptionInActionOccurred(ex, a);
            return;
        }

        if (delayTransitions)
        {
            Thread.Sleep(200);
        }

        EnableOtherActions(a);

        a.IsActive = true;
    }

    /// <summary>
    /// Calls End on the UI thread and rethrows any failure to the caller. The finally block clears
    /// both flags even when End throws, so a failed unload still leaves the action inactive.
    /// </summary>
    private void UnloadAction(ActionBase a)
    {
        try
        {
            logger.Debug("Unloading action: " + a.Name);
            ExecuteInUI(dispatcher, () => { a.End(environment); });
        }
        catch (Exception ex)
        {
            logger.Warn("Error while unloading action: " + a.Name, ex);
            throw;
        }
        finally
        {
            a.IsActive = false;
            a.IsReady = false;
            logger.Debug($"Action {a.Name} is now inactive.");
        }
    }

    /// <summary>
    /// Records the error and resets every action. Only the first action is made ready again, and
    /// only when the failing action is not the first one; if the first fails, nothing is left
    /// ready.
    /// </summary>
    private void OnExceptionInActionOccurred(Exception ex, ActionBase action)
    {
        logger.Warn(@"Executing an action resulted in an error", ex);
        Error = ex;
        foreach (var a in Actions)
        {
            a.IsReady = false;
            a.IsActive = false;
        }

        if (action != Actions.FirstOrDefault())
        {
            Actions.First().IsReady = true;
        }
    }

    #endregion
    #region Utilities
    /// <summary>
    /// Executes the given action either directly (if we are in the right thread), or by invoking the dispatcher.
    /// </summary>
    private void ExecuteInUI(Dispatcher d, Action action)
    {
        // On the dispatcher thread the action runs directly, which avoids a synchronous Invoke
        // onto the thread that is already running.
        if (d.CheckAccess())
        {
            action.Invoke();
        }
        else
        {
            // The exception is captured inside the dispatched delegate and thrown again on the
            // calling thread, so callers' catch blocks see UI failures.
            Exception uiEx = null;
            d.Invoke(() =>
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    uiEx = ex;
                }
            });

            if (uiEx != null)
            {
                throw uiEx;
            }
        }
    }
          
    #endregion
    #region INotifyPropertyChanged

    /// <summary>
    /// Raised on the calling thread, which for CanUnload and Error is often a thread-pool thread.
    /// </summary>
    private void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    #endregion

}
