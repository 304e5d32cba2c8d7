namespace Telvanex.Base.Resources
{
	/// <summary>
	/// User-facing text constants; these values appear verbatim in messages shown to users.
	/// </summary>
	public static class UiConstants
	{
		/// <summary>
		/// This name should be used inside strings displayed to the user. 
		/// When ever it is used output improved grammar using, e.g.:
		/// <code>$"To {CONTROL_SOFTWARE_NAME} cannot acknowledge the last status message of the plate moving software."</code> 
		/// However, before you use this field constant check whether or not the same constant already exists somewhere in the code. 
		/// </summary>
		public const string CONTROL_SOFTWARE_NAME = "control software";
	}
}
