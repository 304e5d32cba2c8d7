/*
 * Runs a queue of print jobs one at a time through an IJobProcessor while UI commands pause,
 * cancel, reset or abort the run from other threads. StartAsync loops over the head of BatchItems,
 * reading nextInstruction under stateLock each round and then processing the head item, waiting
 * for a continue, resetting the items or returning. The public control methods change
 * nextInstruction, cancel the current item's token or release the pause wait, so most of their
 * effects land at the loop's next round. Each item that leaves ProcessAsync in a state other than
 * Ready is moved on the UI thread from BatchItems to ProcessedBatchItems and then stored. The
 * batch state, the commands' enabled flags and nextInstruction are shared between the loop and the
 * control methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.Shared.Logging;
using Telvanex.Tools;
using log4net;

namespace Telvanex.Actions.Print3D
{
    public class Batch<T> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Queue of pending items. StartAsync only ever processes index 0, and ProcessAsync removes
        /// an item once it leaves the Ready state. InjectBatchItems can replace the whole
        /// collection.
        /// </summary>
        private ObservableCollection<BatchItem<T>> batchItems = new ObservableCollection<BatchItem<T>>();
        #region Job processing
        /// <summary>
        /// Runs and cancels the jobs; the constructor throws ArgumentNullException when it is null.
        /// </summary>
        private readonly IJobProcessor<T> jobProcessor;
        /// <summary>
        /// Taken by StartAsync, WasAborted and every public control method around reads and writes
        /// of nextInstruction, pauseTcs, the batch state and the command enable flags.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Created fresh for each item in ProcessAsync and set to null after it, so a cancel
        /// request between items has nothing to cancel.
        /// </summary>
        private CancellationTokenSource cancellationSource;
        /// <summary>
        /// The request the loop acts on at its next round. It is written by the control methods, by
        /// Fail and by ProcessAsync.
        /// </summary>
        private Instructions nextInstruction;
        /// <summary>
        /// Set only while the loop waits in WaitForContinueAsync. Completing it wakes the loop,
        /// which then re-reads nextInstruction and ignores the result value.
        /// </summary>
        private TaskCompletionSource<bool> pauseTcs;
        internal Action<BatchItem<T>> addProcessedBatchItem;
        private States state;

        /// <summary>
        /// Each command wraps a private handler that pushes the matching public method onto the
        /// thread pool. The dispatcher is passed to every command.
        /// </summary>
        public Batch(IJobProcessor<T> jobProcessor, System.Windows.Threading.Dispatcher dispatcher)
        {
            logger = LogFactory.GetLogger("Batch");
            this.jobProcessor = jobProcessor ?? throw new ArgumentNullException(nameof(jobProcessor));
            CancelAndContinueCmd = new ManualDelegateCommand(CancelAndContinue, dispatcher);
            CancelAndPauseCmd = new ManualDelegateCommand(CancelAndPause, dispatcher);
            PauseUnpauseCmd = new ManualDelegateCommand(PauseUnpause, dispatcher);
            AbortCmd = new ManualDelegateCommand(Abort, dispatcher);
        }

        private readonly ILog logger;

        /// <summary>
        /// Checks whether the batch contains any Action jobs that cannot be executed.
        /// Returns one human readable line per offending item; an empty list means every
        /// Action job can be processed.
        /// </summary>
        public IList<string> CheckIfActionJobsAreValidForProcessing()
        {
            IList<string> problems = new List<string>();
            foreach (BatchItem<T> batchItem in BatchItems)
            {
                // Only items whose state is ActionJob are checked, and the pattern match below
                // also skips such an item if its job is not an ActionPrintJob.
                if (!batchItem.IsActionJob)
                {
                    continue;
                }
                if (batchItem.Job is ActionPrintJob actionJob)
                {
                    (bool canExecute, string reason) = actionJob.CheckIfActionCanExecute();
                    if (!canExecute)
                    {
                        problems.Add($"Action job '{actionJob.SourceFile}' cannot be processed: {reason}");
                    }
                }
            }
            return problems;
        }

        /// <summary>
        /// Besides its own name, the setter notifies the three flags derived from state, so
        /// bindings on IsPaused, IsIdle and IsRunning refresh too. Assigning the current value
        /// raises nothing.
        /// </summary>
        private States State
        {
            get
            {
                return state;
            }

            set
            {
                if (Equals(state, value))
                {
                    return;
                }

                state = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(IsPaused));
                NotifyPropertyChanged(nameof(IsIdle));
                NotifyPropertyChanged(nameof(IsRunning));
            }
        }

        /// <summary>
        /// Read without the lock, so they return the last value StartAsync assigned.
        /// </summary>
        public bool IsPaused => state == States.Paused;

        public bool IsIdle => state == States.Idle;

        public bool IsRunning => state == States.Running;

        /// <summary>
        /// True once Abort was requested, and also after a Reset has ended a run, because the loop
        /// rewrites Reset into Abort.
        /// </summary>
        public bool WasAborted
        {
            get
            {
                lock (stateLock)
                {
                    return nextInstruction == Instructions.Abort;
                }
            }
        }

        /// <summary>
        /// Lazy projection over the pending queue, so items moved out later no longer appear when
        /// it is enumerated again.
        /// </summary>
        public IEnumerable<T> Jobs => batchItems.Select(b => b.Job);

        public ObservableCollection<BatchItem<T>> BatchItems
        {
            get
            {
                return batchItems;
            }

            private set
            {
                batchItems = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Receives every item that leaves the queue. Only InjectBatchItems assigns it, so it has
        /// to be set before StartAsync processes an item, because ProcessAsync adds to it.
        /// </summary>
        public ObservableCollection<BatchItem<T>> ProcessedBatchItems { get; private set; }

        public ManualDelegateCommand CancelAndContinueCmd { get; }
        public ManualDelegateCommand CancelAndPauseCmd { get; }
        public ManualDelegateCommand PauseUnpauseCmd { get; }
        public ManualDelegateCommand AbortCmd { get; }

        public void Add(T job)
        {
            batchItems.Add(new BatchItem<T>(job));
        }

        public void AddBatchItem(BatchItem<T> batchItem)
        {
            batchItems.Add(batchItem);
        }

        /// <summary>
        /// Swaps both collections. Only the BatchItems change raises a notification.
        /// </summary>
        public void InjectBatchItems(ObservableCollection<BatchItem<T>> BI, ObservableCollection<BatchItem<T>> PBI)
        {
            BatchItems = BI;
            ProcessedBatchItems = PBI;
        }

        /// <summary>
        /// Scans from the end, so when several items hold equal jobs only the last one is removed.
        /// Returns false when no item matches.
        /// </summary>
        public bool Remove(T job)
        {
            for (int i = batchItems.Count - 1; i >= 0; i--)
            {
                if (Equals(batchItems[i].Job, job))
                {
                    batchItems.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        public void RemoveBatchItems(IList<BatchItem<T>> bItems)
        {
            // Matching uses the HashSet's default equality for T. Every queued item whose job
            // equals one of the given jobs is removed, duplicates included.
            HashSet<T> jobs = new HashSet<T>(bItems.Select(r => r.Job));
            // Walking backwards keeps the indices of the items not yet visited valid while
            // removing.
            for (int i = batchItems.Count - 1; i >= 0; i--)
            {
                if (jobs.Contains(batchItems[i].Job))
                {
                    batchItems.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Throws unless the batch is Idle. Each round processes the head item until the queue is
        /// empty or an Abort or ResetAbort ends the run. The finally block returns the batch to
        /// Idle and disables every command, even when a job's exception escapes under
        /// ThrowLastException.
        /// </summary>
        public async Task StartAsync(BatchRecoveryStrategies recoveryStrategy, StoringAndRestoringData storingAndRestoringData, FunctionsUsedInPrinting3DAndListTool multiUsedFunctions, PotentiostatToolVM potentiostatVM, Action<BatchItem<T>> recheckCollision)
        {
            if (State != States.Idle)
            {
                throw new InvalidOperationException("Cannot start more than once.");
            }

            // Any earlier instruction is replaced, so each run starts in Run.
            nextInstruction = Instructions.Run;

            try
            {
                // The loop also ends by itself once the last item has been moved to
                // ProcessedBatchItems.
                while (batchItems.Count > 0)
                {
                    Instructions instruction;
                    // The instruction is copied under the lock and acted on afterwards, so no
                    // await happens while stateLock is held.
                    lock (stateLock)
                    {
                        instruction = nextInstruction;
                        switch (instruction)
                        {
                            // Entering Run re-enables all four commands, which Continue and
                            // PauseInternal may have disabled.
                            case Instructions.Run:
                                PauseUnpauseCmd.Enable();
                                CancelAndPauseCmd.Enable();
                                CancelAndContinueCmd.Enable();
                                AbortCmd.Enable();
                                State = States.Running;
                                break;
                            // Only pause/unpause is re-enabled. CancelAndContinue stays disabled
                            // as PauseInternal left it.
                            case Instructions.Pause:
                                State = States.Paused;
                                PauseUnpauseCmd.Enable();
                                break;
                            case Instructions.Abort:
                                break;
                            // Ends the run at once. The item ResetAbort applied to was already put
                            // back to Ready by ExecuteAsync and stays queued.
                            case Instructions.ResetAbort:
                                return;
                            // Reset is rewritten to Abort, so after ResetItems runs below, the
                            // next round returns. A reset therefore always ends the run, and
                            // WasAborted then reports true.
                            case Instructions.Reset:
                                nextInstruction = Instructions.Abort;
                                break;
                            default:
                                throw new InvalidOperationException($"Unknown state {state}");
                        }
                    }

                    switch (instruction)
                    {
                        case Instructions.Run:
                            // Always the head item. ProcessAsync removes it unless it ends in
                            // Ready, in which case the next round meets it again.
                            await ProcessAsync(0, recheckCollision, storingAndRestoringData, multiUsedFunctions, potentiostatVM, recoveryStrategy);
                            break;
                        case Instructions.Pause:
                            // Resumes when Continue, Reset, Abort, ResetAbort or the pause/unpause
                            // command completes pauseTcs. It returns immediately if the
                            // instruction changed before the wait began.
                            await WaitForContinueAsync();
                            break;
                        case Instructions.Abort:
                        case Instructions.ResetAbort:
                            return;
                        case Instructions.Reset:
                            ResetItems();
                            break;
                    }
                }
            }
            finally
            {
                // Also runs when a job's exception propagates under ThrowLastException, so the
                // batch can be started again afterwards.
                lock (stateLock)
                {
                    State = States.Idle;
                    PauseUnpauseCmd.Disable();
                    CancelAndPauseCmd.Disable();
                    CancelAndContinueCmd.Disable();
                    AbortCmd.Disable();
                }
            }
        }

        /// <summary>
        /// This method does nothing when already paused.
        /// This method does nothing when abort was requested.
        /// This method does nothing when not started.
        /// This method does nothing when completed.
        /// Causes the batch to pause once the queue item that is currently processing completes.
        /// Single lock on stateLock is respected.
        /// </summary>
        public void Pause()
        {
            lock (stateLock)
            {
                // With false, a second pause request while already paused does not resume the run.
                PauseInternal(false);
            }
        }

        /// <summary>
        /// This method does nothing when not started.
        /// This method does nothing when not paused.
        /// Causes the batch to continue processing.
        /// Single lock on stateLock is respected.
        /// </summary>
        public void Continue()
        {
            lock (stateLock)
            {
                if (nextInstruction == Instructions.Abort || nextInstruction == Instructions.Reset)
                {
                    // There must have been a previous request to abort or reset, i.e. we must be terminating or terminated.
                    return;
                }

                // Only a paused run resumes. Releasing pauseTcs wakes WaitForContinueAsync.
                switch (state)
                {
                    case States.Idle:
                    case States.Running:
                        return;
                    case States.Paused:
                        nextInstruction = Instructions.Run;
                        pauseTcs?.TrySetResult(true);
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown state {state}");
                }

                // These commands are enabled again when the loop next reads Run.
                PauseUnpauseCmd.Disable();
                CancelAndContinueCmd.Disable();
                CancelAndPauseCmd.Disable();
            }
        }

        /// <summary>
        /// This method does nothing when not started.
        /// Cancels the queue item that is currently processing and causes the batch to pause.
        /// The queue continues processing when the button is pressed.
        /// Single lock on stateLock is respected.
        /// </summary>
        public void CancelAndPause()
        {
            lock (stateLock)
            {
                // CancellationTokenSource.Cancel runs the registered Cancel(batchItem) callback
                // synchronously, here under stateLock. The pause then takes effect when
                // ProcessAsync returns.
                cancellationSource?.Cancel();
                PauseInternal(false);
            }
        }

        /// <summary>
        /// This method does nothing when not started.
        /// This method does nothing when not running, i.e. when paused or completed.
        /// Causes the batch to abort the processing if it is running.
        /// The queue item terminates immediately with a canceled state.
        /// Queue continues processing next queue item.
        /// Single lock on stateLock is respected.
        /// </summary>
        public void CancelAndContinue()
        {
            lock (stateLock)
            {
                // Only the current item is cancelled. nextInstruction stays Run, so the loop moves
                // on to the next item. Between items cancellationSource is null and nothing
                // happens.
                cancellationSource?.Cancel();
            }
        }

        /// <summary>
        /// Causes the batch to terminate as soon as possible.
        /// The queue item that is currently processing is canceled.
        /// Single lock on stateLock is respected.
        /// </summary>
        public void Abort()
        {
            lock (stateLock)
            {
                // Cancelling, setting Abort and releasing a pending pause with false means both a
                // running and a paused loop reach the Abort case on their next round.
                cancellationSource?.Cancel();
                nextInstruction = Instructions.Abort;
                pauseTcs?.TrySetResult(false);
            }
        }

        /// <summary>
        /// Causes the batch to terminate before the next queue item starts.
        /// The queue item that is currently processing is reset once it completes.
        /// Single lock on stateLock is respected.
        /// </summary>
        public void ResetAbort()
        {
            lock (stateLock)
            {
                // Nothing is cancelled. The current item runs to its end, ExecuteAsync resets it
                // to Ready so it stays queued, and the loop then returns.
                nextInstruction = Instructions.ResetAbort;
                pauseTcs?.TrySetResult(false);
            }
        }

        /// <summary>
        /// This method resets all batch items immediately when Idle.
        /// When Paused or Running, this method requests to reset all batch items eventually.
        /// Single lock on stateLock is respected.
        /// </summary>
        public void Reset()
        {
            lock (stateLock)
            {
                switch (state)
                {
                    // When idle, no loop is running, so the items are reset here. Otherwise the
                    // loop resets them in its Reset case and then ends the run.
                    case States.Idle:
                        ResetItems();
                        break;
                    case States.Paused:
                        nextInstruction = Instructions.Reset;
                        // A paused loop has to be woken before it can see the request.
                        pauseTcs?.TrySetResult(true);
                        break;
                    case States.Running:
                        nextInstruction = Instructions.Reset;
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown state {state}");
                }
            }
        }

        /// <summary>
        /// Shared by Pause and CancelAndPause (false) and the pause/unpause command (true), which
        /// toggles: a paused run resumes and a running one is asked to pause. Every caller holds
        /// stateLock.
        /// </summary>
        private void PauseInternal(bool continueIfPaused)
        {
            if (nextInstruction == Instructions.Abort || nextInstruction == Instructions.Reset)
            {
                // There must have been a previous request to abort or reset, i.e. we must be terminating or terminated.
                return;
            }

            switch (state)
            {
                case States.Idle:
                    return;
                case States.Paused:
                    if (continueIfPaused)
                    {
                        nextInstruction = Instructions.Run;
                        pauseTcs?.TrySetResult(true);
                    }
                    return;
                case States.Running:
                    // The pause happens only when the loop next reads the instruction, which is
                    // after the current item ends.
                    nextInstruction = Instructions.Pause;
                    break;
                default:
                    throw new InvalidOperationException($"Unknown state {state}");
            }

            // Pause/unpause is re-enabled once the loop has entered Paused.
            PauseUnpauseCmd.Disable();
            CancelAndContinueCmd.Disable();
        }

        private async Task WaitForContinueAsync()
        {
            // RunContinuationsAsynchronously keeps the loop's continuation from running inline
            // inside a control method that completes this source while holding stateLock.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (stateLock)
            {
                // A request that arrived after the loop read Pause, such as a Continue or an
                // Abort, is honoured without waiting.
                if (nextInstruction != Instructions.Pause)
                {
                    return;
                }
                pauseTcs = tcs;
            }

            await tcs.Task;

            lock (stateLock)
            {
                // Cleared so that later TrySetResult calls from the control methods find nothing
                // to release.
                pauseTcs = null;
            }
        }

        /// <summary>
        /// Lifecycle of the whole batch as shown to the UI, separate from the per-item states.
        /// </summary>
        private enum States
        {
            Idle,
            Running,
            Paused
        }

        /// <summary>
        /// The requests the loop reads once per round.
        /// </summary>
        private enum Instructions
        {
            Run,
            Pause,
            Abort,
            Reset,
            ResetAbort
        }

        /// <summary>
        /// Sets every still-queued item to Ready and clears its exception. Items already in
        /// ProcessedBatchItems are not touched.
        /// </summary>
        private void ResetItems()
        {
            foreach (BatchItem<T> batchItem in batchItems)
            {
                Reset(batchItem);
            }
        }

        /// <summary>
        /// Like the other command handlers, this runs its work on the thread pool, so the command
        /// returns without waiting for stateLock.
        /// </summary>
        private void PauseUnpause(object param)
        {
            Task.Run(() =>
            {
                lock (stateLock)
                {
                    PauseInternal(true);
                }
            });
        }

        private void CancelAndPause(object param)
        {
            Task.Run(() =>
            {
                CancelAndPause();
            });
        }

        private void CancelAndContinue(object param)
        {
            Task.Run(() =>
            {
                CancelAndContinue();
            });
        }

        private void Abort(object param)
        {
            Task.Run(() =>
            {
                Abort();
            });
        }

        /// <summary>
        /// Processes the item at index current under a fresh cancellation source whose cancellation
        /// calls Cancel(batchItem). Blocked items are not executed but still move to
        /// ProcessedBatchItems. A head item in any state the loop does not run requests Abort.
        /// </summary>
        private async Task ProcessAsync(int current, Action<BatchItem<T>> recheckCollision,StoringAndRestoringData storingAndRestoringData, FunctionsUsedInPrinting3DAndListTool multiUsedFunctions, PotentiostatToolVM potentiostatVM, BatchRecoveryStrategies recoveryStrategy = BatchRecoveryStrategies.ThrowLastException)
        {
            BatchItem<T> batchItem = batchItems[current];
            cancellationSource = new CancellationTokenSource();
            CancellationTokenRegistration cancelRegistration = cancellationSource.Token.Register(() => Cancel(batchItem));
            try
            {
                // For an item still being collision-checked, the running check is cancelled and
                // awaited and a fresh source is installed. The check is restarted for the queue,
                // and the item is set to Ready and executed below.
                if (batchItem.IsCollisionCheckInProgress)
                {
                    multiUsedFunctions.CollisionChecker.CancellationTokenSourceForCollision.Cancel();
                    try
                    {
                        await multiUsedFunctions.CollisionChecker.CollisionCheckingTask;
                        
                    }
                    catch (AggregateException ex)
                    {
                        // Only an AggregateException from the awaited check is logged and passed
                        // over. Other exceptions reach the handlers below.
                        logger.Error("An exception happened during collision checking", ex);
                    }
                    multiUsedFunctions.CollisionChecker.CancellationTokenSourceForCollision = new CancellationTokenSource();


                    if (BatchItems.Count > 1)
                    {
                        // The argument is at least 1: a LatestLocationCollisionCalculation of 0 or
                        // 1 gives 1, and 4 gives 4.
                        multiUsedFunctions.CheckItemsForCollision(multiUsedFunctions.CollisionChecker.LatestLocationCollisionCalculation > 1 ? multiUsedFunctions.CollisionChecker.LatestLocationCollisionCalculation : 1);
                    }

                    batchItem.State = BatchItem<T>.States.Ready;

                }
                else
                {
                    // Collided items and items outside the printing area leave as Faulted without
                    // running, and the finally block moves them out.
                    if (batchItem.IsCollided || batchItem.IsStructureOutsidePrintingArea)
                    {
                        batchItem.State = BatchItem<T>.States.Faulted;
                        return;
                    }
                    // Items with an incorrect coordinate system leave unchanged in that state and
                    // are also moved out.
                    if(batchItem.IsNotForProcessing)
                    {
                        return;
                    }

                    if (batchItem.IsFaultedUnprocessed)
                    {
                        //this point is used so that when batchItem fails to load the job of it is not executed and only visualize that a faulty job cannot be processed
                        batchItem.State = BatchItem<T>.States.Faulted;
                        return;
                    }
                }
                
                // Any other state here, such as Completed, Canceled or Faulted, requests Abort.
                // The item is still moved out, and the loop then returns.
                if (!batchItem.IsNew && !batchItem.IsParameterJob && !batchItem.IsActionJob)
                {
                    nextInstruction = Instructions.Abort;
                    return;
                }

                await ExecuteAsync(batchItem);
                // Reached only when the job returned without throwing.
                Complete(batchItem);
            }
            catch (OperationCanceledException) when (batchItem.IsCanceled)
            {
                // A cancel command ended the item: it stays Canceled and the instruction the
                // command left (run on, pause or abort) decides what follows.
            }
            catch (Exception ex)
            {
                // Covers failures and also cancellations the processor did not confirm. Under
                // ThrowLastException the exception leaves ProcessAsync after the finally block has
                // run.
                Fail(batchItem, ex, recoveryStrategy);
            }
            finally
            {
                // An item left in Ready, as after a ResetAbort reset, stays queued. Any other
                // state moves it out.
                if (batchItem.State != BatchItem<T>.States.Ready)
                {
                    // Invoke runs the move, the potentiostat updates and recheckCollision
                    // synchronously on the UI thread, so they are finished before the item is
                    // stored below.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProcessedBatchItems.Add(batchItem);

                        // Mark the job as already in the list tool before any export path runs.
                        if (batchItem.Job is PrintJob printJob)
                        {
                            printJob.IsJobAddedToListTool = true;
                            if (batchItem.IsCompleted)
                            {
                                // For a completed print job, the potential is set back to the
                                // reference setpoint when there is one. With print speed control
                                // on, the potential is also checked against the job's printing
                                // time.
                                if(potentiostatVM.ReferenceSetpoint.HasValue)
                                    potentiostatVM.Potential = potentiostatVM.ReferenceSetpoint.Value;

                                if(potentiostatVM.IsCheckedPrintSpeedControl)
                                    potentiostatVM.CheckIfPotentialRequiresEditing(printJob.PrintingTime);
                            }
                        }
                            

                        BatchItems.Remove(batchItem);

                        //this function is given from Print3DUserControl so that Processed BatchItem action gets executed at UIThread
                        recheckCollision(batchItem);

                    });

                    // The first processed item starts a new stored list, and later ones are stored
                    // into the substrate. The as casts give null unless T is PrintJobBase itself.
                    if (ProcessedBatchItems.Count <= 1)
                    {
                        storingAndRestoringData.StoreBatchItems(new List<BatchItem<PrintJobBase>>() { batchItem as BatchItem<PrintJobBase> });
                    }
                    else
                    {
                        storingAndRestoringData.StoreItemIntoSubstrate(batchItem as BatchItem<PrintJobBase>);
                    }
                    LastProcessedBatchItem = batchItem;
                }
                // Disposing the registration removes the Cancel(batchItem) callback. Nulling the
                // field makes cancel requests between items do nothing.
                cancelRegistration.Dispose();
                cancellationSource.Dispose();
                cancellationSource = null;
            }
        }

        /// <summary>
        /// Records the exception and marks the item Faulted, then applies the strategy.
        /// ThrowLastException rethrows the same exception object, Abort and Pause set the next
        /// instruction, and Continue lets the loop take the next item.
        /// </summary>
        private void Fail(BatchItem<T> batchItem, Exception exception, BatchRecoveryStrategies recoveryStrategy)
        {
            batchItem.Exception = exception;
            batchItem.State = BatchItem<T>.States.Faulted;
            switch (recoveryStrategy)
            {
                case BatchRecoveryStrategies.ThrowLastException:
                    throw exception;
                case BatchRecoveryStrategies.Abort:
                    nextInstruction = Instructions.Abort;
                    break;
                case BatchRecoveryStrategies.Pause:
                    nextInstruction = Instructions.Pause;
                    break;
                case BatchRecoveryStrategies.Continue:
                    break;
            }
        }

        /// <summary>
        /// Only a Running item changes. Items created as action or parameter jobs return to that
        /// InitialState, and all others become Completed. An item marked Canceled whose job still
        /// returned keeps Canceled.
        /// </summary>
        private void Complete(BatchItem<T> batchItem)
        {
            if (batchItem.State == BatchItem<T>.States.Running)
            {
                if(batchItem.InitialState == BatchItem<T>.States.ActionJob)
                {
                    batchItem.State = BatchItem<T>.States.ActionJob;
                    return;
                }
                if (batchItem.InitialState == BatchItem<T>.States.ParameterJob)
                {
                    batchItem.State = BatchItem<T>.States.ParameterJob;
                    return;
                }

                batchItem.State = BatchItem<T>.States.Completed;
                return;
            }
        }

        /// <summary>
        /// Assigned after each item has been moved out of the queue and stored.
        /// </summary>
        public BatchItem<T> LastProcessedBatchItem;

        private async Task ExecuteAsync(BatchItem<T> batchItem)
        {
            // Parameter items keep ParameterJob while executing, so Complete leaves them
            // unchanged.
            if (batchItem.State != BatchItem<T>.States.ParameterJob)
                batchItem.State = BatchItem<T>.States.Running;

            await jobProcessor.ExecuteAsync(batchItem.Job, cancellationSource.Token);
            // A ResetAbort requested during the job returns the item to Ready, so it stays queued
            // when the loop ends.
            if (nextInstruction == Instructions.ResetAbort)
            {
                Reset(batchItem);
            }
        }

        /// <summary>
        /// Runs as the token callback on the cancelling thread, under stateLock. The item becomes
        /// Canceled only if the processor reports success, which lets the catch filter in
        /// ProcessAsync tell a confirmed cancel from a failure.
        /// </summary>
        private void Cancel(BatchItem<T> batchItem)
        {
            if (jobProcessor.Cancel())
            {
                batchItem.State = BatchItem<T>.States.Canceled;
            }
        }

        private void Reset(BatchItem<T> batchItem)
        {
            batchItem.State = BatchItem<T>.States.Ready;
            batchItem.Exception = null;
        }
        #endregion
        #region Property change notification
        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
