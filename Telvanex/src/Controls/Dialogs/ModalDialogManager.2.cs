/*
 * A process-wide singleton lets worker threads show modal content on a WPF surface that the UI
 * registers. RegisterPresentationUI must run first: it stores the add and remove callbacks and the
 * dispatcher that owns them. ShowDialog then creates and attaches a presenter on the UI thread,
 * returns the presenter's SetModalContent result, and detaches the presenter afterwards.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Telvanex.Controls.Dialogs
{
    public class ModalDialogManager
    {
        private Action<UIElement> addElement;
        private Action<UIElement> removeElement;
        private Dispatcher dispatcher;
        private static ModalDialogManager instance;

        public static ModalDialogManager GetInstance()
        {
            // The lock keeps concurrent first calls from creating two instances.
            lock (typeof(ModalDialogManager))
            {
                if (instance == null)
                {
                    instance = new ModalDialogManager();
                }
                return instance;
            }
        }

        private ModalDialogManager() { }

        public bool HasPresentationUI { get; private set; }

        public void RegisterPresentationUI(Action<UIElement> addElement, Action<UIElement> removeElement, Dispatcher dispatcher)
        {
            this.addElement = addElement ?? throw new ArgumentNullException(nameof(addElement));
            this.removeElement = removeElement ?? throw new ArgumentNullException(nameof(removeElement));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            // Set only after all three arguments pass the null checks, so a failed registration
            // leaves this false.
            HasPresentationUI = true;
        }

        public bool ShowDialog(string title, UIElement content, IModalContentManager contentManager)
        {
            // Calls made on the dispatcher's own thread are rejected. When nothing is registered
            // the dispatcher is null, the comparison is false, and the method returns false
            // instead.
            if (dispatcher?.CheckAccess() == true)
                throw new InvalidOperationException("Waiting for the dialog's result in ui context freezes the application. Use a worker thread instead.");
            else if (!HasPresentationUI)
                return false;

            ModalContentPresenter contentPresenter = null;
            // Invoke is synchronous, so contentPresenter is assigned before the try block reads
            // it.
            dispatcher.Invoke(new Action(() =>
            {
                contentPresenter = new ModalContentPresenter();
                addElement.Invoke(contentPresenter);
            }));
            try
            {
                return contentPresenter.SetModalContent(title, content, contentManager);
            }
            finally
            {
                // Runs whether SetModalContent returns or throws, so the presenter never stays
                // attached.
                dispatcher.Invoke(new Action(() =>
                {
                    removeElement.Invoke(contentPresenter);
                }));
            }
        }
    }
}
