/*
 * Exposes a typed selection from a fixed set of allowed values by delegating almost all state and
 * behaviour to an inner QuantifiedSelectionT<T> created in the constructor. Property change
 * notifications from the inner object are re-raised from this wrapper, so bindings on the wrapper
 * stay current. Value, IsBusy, SelectedValue, validation and the blocking and synch calls all pass
 * straight through to the inner object.
 */
using System;
using System.Collections.Generic;

namespace Telvanex.Shared.Units
{
    public abstract class QuantifiedSelection<T> : QuantifiedSelection
           where T : IEquatable<T>, IComparable<T>
    {
        /// <summary>
        /// Holds every piece of state except IsControlAvailable; it is subscribed to once, when it
        /// is built, and never replaced.
        /// </summary>
        private readonly QuantifiedSelectionT<T> inner;

        protected QuantifiedSelection(string title,
                                   IEnumerable<T> allowedValues,
                                   SynchStrategies strategy = SynchStrategies.None,
                                   bool isControlAvailable = true)
        {
            this.inner = new QuantifiedSelectionT<T>(title, allowedValues, strategy, true);
            // Without this subscription, changes made inside the inner selection would never reach
            // listeners of the wrapper.
            this.inner.PropertyChanged += this.Inner_PropertyChanged;
            this.IsControlAvailable = isControlAvailable;
        }

        protected QuantifiedSelection(string title,
                                   T item,
                                   IEnumerable<T> allowedValues,
                                   SynchStrategies strategy = SynchStrategies.None,
                                   bool isControlAvailable = true)
        {
            this.inner = new QuantifiedSelectionT<T>(title, item, allowedValues, strategy, true);
            this.inner.PropertyChanged += this.Inner_PropertyChanged;
            this.IsControlAvailable = isControlAvailable;
        }

        private void Inner_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.NotifyPropertyChanged(e.PropertyName);
            // SelectedValue is this wrapper's name for the inner QuantifiedValue. A change to
            // QuantifiedValue therefore raises two notifications: first "QuantifiedValue", then
            // "SelectedValue".
            if (e.PropertyName == nameof(this.inner.QuantifiedValue))
            {
                this.NotifyPropertyChanged(nameof(this.SelectedValue));
            }
        }

        /// <summary>
        /// Handlers are registered on the inner selection itself, so removing one must pass the
        /// same delegate that was added.
        /// </summary>
        public event Action<T> SynchRequired
        {
            add { this.inner.SynchRequired += value; }
            remove { this.inner.SynchRequired -= value; }
        }

        public IEnumerable<T> AllowedValues => this.inner.AllowedValues;

        public override string this[string columnName] => this.inner[columnName];

        public override string Error => this.inner.Error;
        public override string Title
        {
            get => this.inner.Title;
            // The title is fixed by the constructor, and any attempt to set it throws.
            protected set => throw new NotSupportedException();
        }

        public override string Value { get => this.inner.Value; set => this.inner.Value = value; }

        /// <summary>
        /// This is the only state the wrapper keeps itself; it is set from the constructor argument
        /// and is not passed to the inner selection.
        /// </summary>
        public override bool IsControlAvailable { get; set; }

        public override bool IsBusy { get => this.inner.IsBusy; set => this.inner.IsBusy = value; }

        public T SelectedValue { get => this.inner.QuantifiedValue; set => this.inner.QuantifiedValue = value; }

        public void BlockingSet(T t, int timeout = -1)
        {
            this.inner.BlockingSet(t, timeout);
        }

        public void BlockingSetFrom(string s, int timeout = -1)
        {
            this.inner.BlockingSetFrom(s, timeout);
        }

        public void SynchFromExtern(T t)
        {
            this.inner.SynchFromExtern(t);
        }
    }
}
