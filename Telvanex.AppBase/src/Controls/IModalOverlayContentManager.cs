using System;

namespace Telvanex.Base.Controls
{
	/// <summary>
	/// A content manager controls a content of the modal overlay.
	/// </summary>
	public interface IModalOverlayContentManager
	{
		/// <summary>
		/// Raising this releases ModalOverlay's wait, returning args.ReturnValue.
		/// </summary>
		event EventHandler<CloseRequestArgs> CloseRequested;
	}
}
