/*
 * A single shared instance shows modal dialogs through add and remove callbacks registered by the
 * host UI. RegisterPresentationUI must run first, and until then ShowDialog returns false.
 * ShowDialog creates and adds a presenter on the dispatcher thread, then blocks the calling worker
 * thread until the presenter returns a result. Afterwards it removes the presenter on the
 * dispatcher, even if waiting throws.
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
            // The lock makes concurrent first calls create only one instance.
            lock (typeof(ModalDialogManager))
            {
                instance ??= new ModalDialogManager();
                return instance;
            }
        }

        private ModalDialogManager()
        { }

        public bool HasPresentationUI { get; private set; }

        public void RegisterPresentationUI(Action<UIElement> addElement, Action<UIElement> removeElement,
            Dispatcher dispatcher)
        {
            this.addElement = addElement ?? throw new ArgumentNullException(nameof(addElement));
            this.removeElement = removeElement ?? throw new ArgumentNullException(nameof(removeElement));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.HasPresentationUI = true;
        }

        public bool ShowDialog(string title, UIElement content, IModalContentManager contentManager)
        {
            // Waiting on the UI thread would block the thread that delivers the dialog's result.
            // When nothing is registered, the dispatcher is null, this check is skipped and the
            // false return below applies.
            if (dispatcher?.CheckAccess() == true)
                throw new InvalidOperationException(
                    "Waiting for the dialog's result in ui context freezes the application. Use a worker thread instead.");

            if (!HasPresentationUI)
                return false;

            ModalContentPresenter contentPresenter = null;
            // Invoke is synchronous, so contentPresenter is assigned and added before the wait
            // starts on this thread.
            dispatcher.Invoke(() =>
            {
                contentPresenter = new ModalContentPresenter();
                this.addElement(contentPresenter);
            });
            try
            {
                return contentPresenter.SetModalContent(title, content, contentManager);
            }
            finally
            {
                // Runs in finally so the presenter is taken off screen whether the wait returns or
                // throws.
                dispatcher.Invoke(() =>
                {
                    this.removeElement(contentPresenter);
                });
            }
        }
    }
}
