/*
 * Event argument types for data change notifications: a base holding the kind of change, a generic
 * layer adding the changed elements, and a result variant whose elements are integer ids.
 */
using System;
using System.Collections.Generic;

namespace Telvanex.DataManager
{
    internal abstract class DataChangedEventArgs : EventArgs
    {
        protected DataChangedEventArgs(DataChangedAction action)
        {
            Action = action;
        }

        public DataChangedAction Action { get; }
    }

    internal class DataChangedEventArgs<T> : DataChangedEventArgs
    {
        public DataChangedEventArgs(DataChangedAction action, IEnumerable<T> changedElements)
            : base(action)
        {
            ChangedElements = changedElements;
        }

        public IEnumerable<T> ChangedElements { get; }
    }

    /// <summary>
    /// DataManager fills this with one id: the new result's for Add, or the parent's for Modify.
    /// </summary>
    internal class ResultDataChangedEventArgs : DataChangedEventArgs<int>
    {
        public ResultDataChangedEventArgs(DataChangedAction action, IEnumerable<int> updatedElements)
            : base(action, updatedElements)
        {
        }
    }
}
