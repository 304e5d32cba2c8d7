using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Telvanex.Actions.Print3D.Logging;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// State changes are observable through INotifyPropertyChanged, so bindings can follow the
    /// print progress.
    /// </summary>
    public interface IPrintManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Nested in the interface, so code outside refers to it as
        /// IPrintManager.PrintManagerState; Waiting is 0 and the default.
        /// </summary>
        enum PrintManagerState
        {
            Waiting,
            MovingToStartPosition,
            WaitingBeforeApproach,
            Approaching,
            Printing,
            Aborted,
            /// <summary>
            /// Kept apart from Aborted so callers can tell a stop that happened while material was
            /// being printed.
            /// </summary>
            AbortedDuringPrinting,
            CheckingForCollision
        }

        PrintManagerState State { get; }

        /// <summary>
        /// Settable from outside, so the flag can be cleared or raised by code other than the
        /// manager itself.
        /// </summary>
        bool DidPrintTimeOut { get; set; }

        /// <summary>
        /// Prints the given PrintJob and uses the provided printLogger for logging
        /// </summary>
        /// <param name="printJob">PrintJob to print</param>
        /// <param name="printLogger">PrintLogger for logging the print job</param>
        /// <param name="updateProgress"></param>
        /// <param name="processTypeEnum">Print or Mapping</param>
        /// <exception cref="Exception">Can throw various exceptions when print cannot be run</exception>
        /// <returns>Task for async execution</returns>
        Task PrintAsync(PrintJob printJob, PrintLogger printLogger, Action<PrintProgress> updateProgress,
           ProcessTypeEnum processTypeEnum);

        /// <summary>
        /// Declared here without IDisposable, so a using block on this interface type does not call
        /// it.
        /// </summary>
        void Dispose();
        void Cancel();
    }
}
