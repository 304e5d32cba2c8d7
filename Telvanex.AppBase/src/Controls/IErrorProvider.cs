/*
 * Reports whether an error exists and the message that goes with it.
 */
namespace Telvanex.Base.Controls
{
	public interface IErrorProvider
	{
		bool HasError { get; }
		string ErrorMessage { get; }

	}
}
