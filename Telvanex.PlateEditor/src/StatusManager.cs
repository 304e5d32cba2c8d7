/*
 * Keeps one flat observable list of errors for the UI, and a map from a group key to the errors
 * added under it. With the map, a whole group can be removed or replaced without touching the
 * others. Each mutating method updates both structures together, and the list is exposed only
 * through a read-only wrapper.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Telvanex.Base.Controls;
using Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor {
    public class StatusManager {

        /// <summary>
        /// Error provider that always reports an error. When an exception is present, its message
        /// is appended on a new line in parentheses, for example "Save failed:\n(Access denied)".
        /// </summary>
        private struct ExceptionError : IErrorProvider {
            private string Text { get; }
            private System.Exception Exception { get; }
            public bool HasError => true;

            public string ErrorMessage {
                get {
                    if (Exception == null) {
                        return Text;
                    } else {
                        return $"{Text}:\n({Exception.Message})";
                    }
                }
            }

            public ExceptionError(string text, System.Exception exception) : this() {
                Text = text;
                Exception = exception;
            }

        }

        public ReadOnlyObservableCollection<IErrorProvider> Errors { get; }

        private readonly Dictionary<object, List<IErrorProvider>> keyToError = new Dictionary<object, List<IErrorProvider>>();
        private readonly ObservableCollection<IErrorProvider> errors;

        public StatusManager() {
            this.errors = new ObservableCollection<IErrorProvider>();
            this.Errors = new ReadOnlyObservableCollection<IErrorProvider>(this.errors);
        }

        internal void SetError(object errorGroupKey, string message, System.AggregateException e) {
            // Only the first inner exception's message is shown; a null aggregate gives a
            // message-only error.
            var error = new ExceptionError(message, e?.InnerException);
            AddError(errorGroupKey, error);
        }

        internal void ClearAllErrors() {
            errors.Clear();
            keyToError.Clear();
        }

        /// <summary>
        /// A key with no group does nothing.
        /// </summary>
        internal void ClearErrors(object errorGroupKey) {
            if (keyToError.TryGetValue(errorGroupKey, out var errorGroup)) {
                foreach (var error in errorGroup) {
                    errors.Remove(error);
                }
                keyToError.Remove(errorGroupKey);
            }
        }

        /// <summary>
        /// Replacing with an empty list leaves the key mapped to an empty group.
        /// </summary>
        internal void ReplaceErrors(object errorGroupKey, IList<IErrorProvider> errors) {
            ClearErrors(errorGroupKey);
            AddErrors(errorGroupKey, errors);
        }

        private void AddError(object errorGroupKey, IErrorProvider error) {
            errors.Add(error);
            if (!keyToError.TryGetValue(errorGroupKey, out var errorGroup)) {
                errorGroup = new List<IErrorProvider>();
                keyToError.Add(errorGroupKey, errorGroup);
            }
            errorGroup.Add(error);
        }

        /// <summary>
        /// The parameter shadows the field, so the list shown to the UI is reached through this.
        /// </summary>
        private void AddErrors(object errorGroupKey, IList<IErrorProvider> errors) {
            foreach (var error in errors) {
                this.errors.Add(error);
            }
            if (!keyToError.TryGetValue(errorGroupKey, out var errorGroup)) {
                errorGroup = new List<IErrorProvider>();
                keyToError.Add(errorGroupKey, errorGroup);
            }
            errorGroup.AddRange(errors);
        }

    }
}
