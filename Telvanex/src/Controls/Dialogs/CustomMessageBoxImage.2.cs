namespace Telvanex.Controls.Dialogs
{
	/// <summary>
	/// Custom Image Types for <see cref="CustomMessageBox"/>.
	/// </summary>
	public enum CustomMessageBoxImage
	{
		/// <summary>
		/// (?) Default Image.
		/// </summary>
		Warning	= 0,
		/// <summary>
		/// (?) Question.
		/// </summary>
		Question = 1,
		/// <summary>
		/// (?) Information.
		/// </summary>
		Information = 2,
		/// <summary>
		/// (?) Error.
		/// </summary>
		Error = 3,
		/// <summary>
		/// (?) None.
		/// </summary>
		None = 4,
	}
}
