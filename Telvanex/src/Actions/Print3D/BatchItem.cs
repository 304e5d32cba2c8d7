/*
 * Wraps one job with a processing state, an exception and a forwarded warning, and raises change
 * notifications so the UI can bind to them. Most flags are plain comparisons against the single
 * States value, so setting State notifies all properties at once. The constructor subscribes to
 * the job's read-failure and warning events. A read failure faults the item only when the static
 * ReportReadFailuresImmediately is on and this item's SuppressReadFailureAutoState is off.
 * RemoveDependencies unlinks the item from its two dependency sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Telvanex.Base.Controls;
using Telvanex.Tools;

namespace Telvanex.Actions.Print3D
{
    public class BatchItem<T> : INotifyPropertyChanged, IErrorProvider
    {
        private States state;
        private Exception exception;

        public event PropertyChangedEventHandler PropertyChanged;
        public T Job { get; }

        public States State
        {
            get
            {
                return state;
            }

            set
            {
                // Equal values raise nothing. Otherwise the empty name tells WPF bindings that
                // every property may have changed, which refreshes all the Is* flags at once.
                if (Equals(state, value))
                {
                    return;
                }

                state = value;
                NotifyPropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// The kind the item was created as. Batch.Complete reads it to turn a finished Running
        /// item back into ActionJob or ParameterJob.
        /// </summary>
        public States InitialState;

        /// <summary>
        /// Ready counts as new, so an item that Batch has reset is new again.
        /// </summary>
        public bool IsNew
        {
            get
            {
                return state == States.Ready;
            }
        }

        public bool IsCompleted
        {
            get
            {
                return state == States.Completed;
            }
        }

        public bool IsStarted
        {
            get
            {
                return state == States.Running;
            }
        }

        public bool IsCanceled
        {
            get
            {
                return state == States.Canceled;
            }
        }

        public bool IsFaulted
        {
            get
            {
                return state == States.Faulted;
            }
        }
        public bool IsFaultedUnprocessed
        {
            get
            {
                return state == States.FaultedUnprocessed;
            }
        }
        public bool IsCollided
        {
            get
            {
                return state == States.Collided;
            }
        }
        public bool IsCollisionCheckInProgress
        {
            get
            {
                return state == States.CollisionCheckIsInProgress;
            }
        }
        /// <summary>
        /// True for IncorrectCoordinateSystem. Batch moves such items out without executing them.
        /// </summary>
        public bool IsNotForProcessing
        {
            get
            {
                return state == States.IncorrectCoordinateSystem;
            }
        }
        public bool IsStructureOutsidePrintingArea
        {
            get
            {
                return state == States.NotInPrintingArea;
            }
        }

        public bool IsParameterJob
        {
            get
            {
                return state == States.ParameterJob;
            }
        }

        public bool IsActionJob
        {
            get
            {
                return state == States.ActionJob;
            }
        }
        public bool WasFileReloaded
        {
            get
            {
                return wasFileReloaded;
            }
        }

        public Exception Exception
        {
            get
            {
                return exception;
            }

            set
            {

                // The four properties computed from exception are notified along with it.
                if (Equals(exception, value))
                {
                    return;
                }

                exception = value;
                NotifyPropertyChanged(nameof(Exception));
                NotifyPropertyChanged(nameof(HasError));
                NotifyPropertyChanged(nameof(ErrorMessage));
                NotifyPropertyChanged(nameof(ErrorSummary));
                NotifyPropertyChanged(nameof(HasWarning));
            }
        }

        /// <summary>
        /// True when the item carries an exception from the last processing attempt.
        /// </summary>
        public bool HasError
        {
            get { return exception != null; }
        }

        /// <summary>
        /// The full text of the exception of the last processing attempt, or null.
        /// </summary>
        public string ErrorMessage
        {
            get { return exception?.ToString(); }
        }

        /// <summary>
        /// A readable summary that flattens the exception and all of its inner
        /// exceptions into one message.
        /// </summary>
        public string ErrorSummary
        {
            get
            {
                // Walks the inner-exception chain, trimming each message, skipping blank ones and
                // putting a line break between them. For example, an outer message "Load failed. "
                // with an inner "File missing" gives those two lines.
                Exception current = exception;
                if (current == null)
                {
                    return null;
                }

                StringBuilder summary = new StringBuilder();
                while (current != null)
                {
                    if (!string.IsNullOrWhiteSpace(current.Message))
                    {
                        if (summary.Length > 0)
                        {
                            summary.AppendLine();
                        }

                        summary.Append(current.Message.Trim());
                    }

                    current = current.InnerException;
                }

                return summary.ToString();
            }
        }

        /// <summary>
        /// The job's advisory warning, or null when there is none.
        /// Forwarded from the underlying job so the UI can bind one property.
        /// </summary>
        public string Warning
        {
            get { return (Job as PrintJob)?.RelPotWarning; }
        }

        /// <summary>
        /// True when the item carries a non-blocking warning and no error.
        /// </summary>
        public bool HasWarning
        {
            // An error hides the warning, so HasError and HasWarning are never both true.
            get { return !HasError && !string.IsNullOrEmpty(Warning); }
        }

        private void Job_RelPotWarningChanged()
        {
            // Notify on the UI thread when raised from another thread.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            // Off the UI thread, the notification is queued with BeginInvoke. With no application
            // dispatcher, or when already on the UI thread, it is raised directly.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(NotifyWarningChanged));
            }
            else
            {
                NotifyWarningChanged();
            }
        }

        private void NotifyWarningChanged()
        {
            NotifyPropertyChanged(nameof(Warning));
            NotifyPropertyChanged(nameof(HasWarning));
        }

        /// <summary>
        /// RemoveDependencies treats these two sets as mirror pairs and removes this item from the
        /// opposite set of each partner.
        /// </summary>
        public HashSet<BatchItem<T>> DependentBatchItems = new HashSet<BatchItem<T>>();
        public HashSet<BatchItem<T>> BatchItemsFileDependsOn = new HashSet<BatchItem<T>>();

        /// <summary>
        /// When set, the read-failure hook (FireInCasePrintfileReadingFailed)
        /// will NOT auto-flip state to FaultedUnprocessed.
        /// </summary>
        public bool SuppressReadFailureAutoState { get; set; }

        /// <summary>
        /// Applies the validator's verdict in one shot: state and exception are set
        /// together and the change notifications are raised afterwards.
        /// </summary>
        public void SetValidationOutcome(States newState, Exception newException)
        {
            // The fields are written directly, skipping the setters, so no listener sees the new
            // state with the old exception or the reverse. Notifications are raised only for what
            // changed.
            bool exceptionChanged = !Equals(exception, newException);
            bool stateChanged = !Equals(state, newState);
            exception = newException;
            state = newState;
            if (exceptionChanged)
            {
                NotifyPropertyChanged(nameof(Exception));
                NotifyPropertyChanged(nameof(HasError));
                NotifyPropertyChanged(nameof(ErrorMessage));
                NotifyPropertyChanged(nameof(ErrorSummary));
                NotifyPropertyChanged(nameof(HasWarning));
            }
            if (stateChanged || exceptionChanged)
            {
                NotifyPropertyChanged(string.Empty);
            }
        }

        private bool wasFileReloaded;

        public BatchItem(T job, bool wasFileReloaded = false)
        {
            Job = job;
            this.wasFileReloaded = wasFileReloaded;
            // Only PrintJobBase jobs get the read-failure hook and only PrintJob jobs the warning
            // hook. Any other job type gets neither.
            PrintJobBase prjob = Job as PrintJobBase;
            if (prjob != null)
            {
                prjob.FireInCasePrintfileReadingFailed += PrJob_FireInCasePrintfileReadingFailed;
            }

            // Surface a non-blocking parameter warning without faulting the item.
            PrintJob printJob = Job as PrintJob;
            if (printJob != null)
            {
                printJob.RelPotWarningChanged += Job_RelPotWarningChanged;
            }
        }

        /// <summary>
        /// When true, a failed read of the job's file immediately faults the item.
        /// </summary>
        public static bool ReportReadFailuresImmediately { get; set; }

        private void PrJob_FireInCasePrintfileReadingFailed()
        {
            if (!ReportReadFailuresImmediately)
            {
                return;
            }
            // Validator path - see SuppressReadFailureAutoState.
            if (SuppressReadFailureAutoState)
            {
                return;
            }
            // The item changes only when the job reports a failed read. The exception is set
            // before the state, so the all-properties notification raised by State already sees
            // it.
            PrintJobBase job = Job as PrintJobBase;
            if (job != null && !job.WasReadingSuccessful)
            {
                Exception = job.ErrorException;
                State = States.FaultedUnprocessed;
            }
        }

        /// <summary>
        /// Detaches the read-failure hook and unlinks this item from every partner. Collided
        /// dependents left with no dependencies return to Ready; for example, if B depended only on
        /// this item and was Collided, B becomes Ready. Finally this item itself is set to Ready.
        /// </summary>
        public void RemoveDependencies()
        {
            PrintJobBase prjob = Job as PrintJobBase;
            if (prjob != null)
            {
                prjob.FireInCasePrintfileReadingFailed -= PrJob_FireInCasePrintfileReadingFailed;
            }
            foreach (BatchItem<T> bRow in BatchItemsFileDependsOn)
            {
                bRow.DependentBatchItems.Remove(this);
            }
            foreach (BatchItem<T> bRow in DependentBatchItems)
            {
                bRow.BatchItemsFileDependsOn.Remove(this);
                if (bRow.BatchItemsFileDependsOn.Count == 0 && bRow.IsCollided == true)
                {
                    bRow.State = States.Ready;
                }
            }
            DependentBatchItems.Clear();
            BatchItemsFileDependsOn.Clear();
            State = States.Ready;
        }

        #region Property change notification
        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        /// <summary>
        /// Batch executes Ready, ParameterJob and ActionJob items. It moves Collided,
        /// NotInPrintingArea, FaultedUnprocessed and IncorrectCoordinateSystem items out without
        /// executing them.
        /// </summary>
        public enum States
        {
            Ready,
            Running,
            Completed,
            Canceled,
            Faulted,
            FaultedUnprocessed,
            Collided,
            IncorrectCoordinateSystem,
            CollisionCheckIsInProgress,
            NotInPrintingArea,
            ParameterJob,
            ActionJob
        }
    }
}
