/*
 * Shows a title and content, then blocks the calling thread until the dialog has a result.
 * SetModalContent stores the dialog data, refreshes every binding, subscribes to the manager's
 * CloseRequested and waits on a ManualResetEventSlim. The wait ends when SetReturnValue runs.
 * Three paths reach it: the confirmation command, the manager's close request, and a cancelling
 * tap on the backdrop. A mouse-down on a quantified value opens a number pad for it instead.
 */
using Telvanex.Devices;
using Telvanex.Shared.Units;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.Controls.Dialogs
{
    public partial class ModalContentPresenter : ContentPresenter, INotifyPropertyChanged
    {
        private bool returnValue = false;
        private readonly ManualResetEventSlim returnValueSet;
        public event PropertyChangedEventHandler PropertyChanged;

        public ModalContentPresenter()
        {
            InitializeComponent();
            returnValueSet = new ManualResetEventSlim();
            // The command parameter must be a bool, since the cast throws on anything else.
            UIConfirmationCmd = new DelegateCommand(value =>
            {
                SetReturnValue((bool)value);
            });
        }

        public string Title { get; private set; }
        public UIElement ModalContent { get; private set; }
        public ICommand UIConfirmationCmd { get; private set; }
        public IModalContentManager ModalContentManager { get; private set; }

        public bool SetModalContent(string title, UIElement modalContent, IModalContentManager modalManager)
        {
            // Resetting both the value and the event before waiting means a result left from an
            // earlier dialog cannot release this wait at once.
            returnValue = false;
            returnValueSet.Reset();
            this.Title = title;
            this.ModalContent = modalContent;
            this.ModalContentManager = modalManager;
            // An empty property name tells bindings that every property changed, so Title,
            // ModalContent and ModalContentManager all refresh in one notification.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
            this.ModalContentManager.CloseRequested += CloseRequested;

            try
            {
                // The caller's thread blocks here, while the command and input handlers run on the
                // UI thread, so that thread must stay free to deliver the result.
                returnValueSet.Wait();
                return returnValue;
            }
            finally
            {
                // Unsubscribing in finally stops later close requests from this manager from
                // reaching a presenter that is no longer waiting.
                this.ModalContentManager.CloseRequested -= CloseRequested;
            }
        }

        private void SetReturnValue(bool returnValue)
        {
            // The value is written before Set, so the thread woken by Wait reads this result.
            this.returnValue = returnValue;
            returnValueSet.Set();
        }

        private void CloseRequested(bool result)
        {
            SetReturnValue(result);
        }

        private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            UICancellationRequest(e);
        }

        private void OnTouchDown(object sender, TouchEventArgs e)
        {
            UICancellationRequest(e);
        }

        /// <summary>
        /// Cancels only when the input landed on the presenter itself or the backdrop, a manager is
        /// present and it allows the false choice. It then tells the manager, releases the wait
        /// with false and marks the event handled.
        /// </summary>
        private void UICancellationRequest(InputEventArgs e)
        {
            // The backdrop grid lives in the content template, so a tap on it has the grid as source.
            if (e.Source != presenter && (e.Source as FrameworkElement)?.Name != "backdrop")
                return; //user may have clicked on other UI controls in the dialog containing the presenter. In those cases don't absorb the event

            if (ModalContentManager == null)
                return;

            if (!ModalContentManager.IsModalDialogFalseEnabled)
                return;

            ModalContentManager.ModalDialogCancelled();
            SetReturnValue(false);
            e.Handled = true;
        }

        private void QuantifiedValueMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ShowEditor(e.Source))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns false only when the source is not a FrameworkElement. Its DataContext must be a
        /// QuantifiedValue, or the cast throws.
        /// </summary>
        private bool ShowEditor(object sender)
        {
            if (!(sender is FrameworkElement senderAsUIElement))
                return false;

            QuantifiedValue quantifiedValue = (QuantifiedValue)senderAsUIElement.DataContext;
            NumberPadManager.RaiseNumberPadEvent(this, senderAsUIElement, quantifiedValue, true);

            return true;
        }
    }
}
