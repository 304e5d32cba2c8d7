using System;
using Telvanex.Actions.Print3D;

namespace Telvanex.CollisionChecking
{
    /// <summary>State a batch item's validation gives, with the exception that explains a fault.</summary>
    public readonly struct ValidationOutcome
    {
        public ValidationOutcome(BatchItem<PrintJobBase>.States state, Exception exception = null)
        {
            State = state;
            Exception = exception;
        }

        public BatchItem<PrintJobBase>.States State { get; }
        public Exception Exception { get; }

        public static implicit operator ValidationOutcome(BatchItem<PrintJobBase>.States state) => new ValidationOutcome(state);
    }
}
