/*
 * Declares a source of output streams chosen by a file suffix.
 */
using System.IO;

namespace Telvanex.Data
{
	public interface IExportStreamCreator
	{
		Stream GetStream(string fileSuffix);
	}
}
