using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Telvanex.Base.Controls
{
	/// <summary>
	/// Process-wide registry of panels that can host modal overlays, keyed by name.
	/// </summary>
	public class ModalOverlayManager
	{
		public static ModalOverlayManager Instance { get; }
		static ModalOverlayManager()
		{
			Instance = new ModalOverlayManager();
		}

		private readonly Dictionary<string, Tuple<Panel, Dispatcher>> containers = new Dictionary<string, Tuple<Panel, Dispatcher>>();
		private ModalOverlayManager() { }

		/// <summary>
		/// Registers a container, which will be used by the ModalOverlayManager to display a
		/// IModalOverlay ontop of the container. The container can be used multiple times.
		/// </summary>
		/// <param name="containerKey">unique key</param>
		/// <param name="container">a container, that holds a canvas spanning the whole container</param>
		public void Register(string containerKey, Panel container, Dispatcher dispatcher = null)
		{
			if(string.IsNullOrEmpty(containerKey))
			{
				throw new ArgumentException("the key cannot be null or an empty string", nameof(containerKey));
			}
			if(container == null)
			{
				throw new ArgumentNullException(nameof(container));
			}
			// A duplicate key throws ArgumentException. Without an explicit dispatcher, the
			// container's own one is used.
			this.containers.Add(containerKey, Tuple.Create(container, dispatcher ?? container.Dispatcher));
		}
		public bool DeRegister(string containerKey)
		{
			if(string.IsNullOrEmpty(containerKey))
			{
				throw new ArgumentException("the key cannot be null or an empty string", nameof(containerKey));
			}
			return this.containers.Remove(containerKey);
		}

		/// <summary>
		/// Shows content over the registered container and blocks until the content manager
		/// requests close, then returns its value. An unknown key throws KeyNotFoundException.
		/// </summary>
		public object ShowOverlay(string containerKey, UIElement content, IModalOverlayContentManager contentManager)
		{
			if(string.IsNullOrEmpty(containerKey))
			{
				throw new ArgumentException("the key cannot be null or an empty string", nameof(containerKey));
			}
			if(content == null)
			{
				throw new ArgumentNullException(nameof(content));
			}
			if(contentManager == null)
			{
				throw new ArgumentNullException(nameof(contentManager));
			}

			// This implementation freezes an async context (ui context) as that is why this implementation requires to be called from
			// a non-ui context.

			var info = this.containers[containerKey];
			var container = info.Item1;
			var dispatcher = info.Item2;


			// Checked against the container's dispatcher, since the blocking wait below would
			// stall that thread.
			if(dispatcher.CheckAccess())
			{// already on ui thread
				throw new InvalidOperationException("Waiting for the dialog's result in ui context freezes the application. Use a worker thread instead.");
			}

			ModalOverlay contentPresenter = null;
			// Invoke is synchronous, so contentPresenter is assigned before SetModalContent uses
			// it.
			dispatcher.Invoke(() => {
				contentPresenter = new ModalOverlay();
				container.Children.Add(contentPresenter);
			});

			try
			{
				return contentPresenter.SetModalContent(content, contentManager);
			}
			finally
			{   // cleanup
				// The overlay is removed even when the wait throws.
				dispatcher.Invoke(() => container.Children.Remove(contentPresenter));
			}
		}
	}
}
