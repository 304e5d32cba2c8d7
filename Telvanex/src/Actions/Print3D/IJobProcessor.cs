using System.Threading;
using System.Threading.Tasks;

namespace Telvanex.Actions.Print3D
{
	/// <summary>
	/// Contravariant in T, so a processor for a base job type can stand in where a derived job type
	/// is expected.
	/// </summary>
	public interface IJobProcessor<in T>
	{
		/// <summary>
		/// Execute the provided job async using the provided cancelationToken
		/// </summary>
		/// <param name="job">Printjob or arrays print job</param>
		/// <param name="cancellationToken">Cancelation token</param>
		Task ExecuteAsync(T job, CancellationToken cancellationToken);

		/// <summary>
		/// Cancel execution. ExecuteAsync will throw a task cancelled exception when execution is 
		/// canceled
		/// </summary>
        bool Cancel();
	}
}
