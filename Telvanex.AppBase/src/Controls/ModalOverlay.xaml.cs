/*
 * A presenter that shows one modal element and blocks its caller until the content manager raises
 * CloseRequested. SetModalContent publishes the content, subscribes, waits, then unsubscribes and
 * returns the value the close event carried, which the handler stored before releasing the wait.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Base.Controls
{
	/// <summary>
	/// Interaction logic for ModalOverlay.xaml
	/// </summary>
	public partial class ModalOverlay : ContentPresenter, INotifyPropertyChanged, IDisposable
	{
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged([CallerMemberName] string name = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
		public UIElement ModalContent
		{
			get { return this.modalContent; }
			private set
			{
				if (Equals(this.modalContent, value)) return;

				this.modalContent = value;
				NotifyPropertyChanged();
			}
		}
		
		private readonly ManualResetEventSlim returnValueWaitHandle = new ManualResetEventSlim(false);
		private object returnValue;
		private UIElement modalContent;
		private IModalOverlayContentManager modalContentManager;

		public ModalOverlay()
		{
			InitializeComponent();
		}

		public object SetModalContent(UIElement modalContent, IModalOverlayContentManager contentManager)
		{
			// Reset first, so a Set left over from an earlier close does not release this wait at
			// once.
			this.returnValueWaitHandle.Reset();

			this.ModalContent = modalContent;

			this.modalContentManager = contentManager;
			this.modalContentManager.CloseRequested += CloseRequested;

			try
			{
				// Waits with no timeout, so CloseRequested must be raised from a thread other than
				// the blocked caller or this never returns.
				this.returnValueWaitHandle.Wait();
			}
			finally
			{
				this.modalContentManager.CloseRequested -= CloseRequested;
			}

			return this.returnValue;
		}

		private void SetReturnValue(object returnValue)
		{
			// The value is stored before Set, so the released thread reads the value of this
			// close.
			this.returnValue = returnValue;
			this.returnValueWaitHandle.Set();
		}
		private void CloseRequested(object sender, CloseRequestArgs args)
		{
			SetReturnValue(args.ReturnValue);
		}

		/// <inheritdoc />
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				returnValueWaitHandle.Dispose();
			}
		}
	}
}
