/*
 * Specialises the generic file writer wrapper to write text through a StreamWriter over the stream
 * it is handed.
 */
using System.IO;

namespace Telvanex.Data
{
	public class StreamWriterWrapper : FileWriterWrapper<StreamWriter>
	{
		public StreamWriterWrapper(IExportStreamCreator streamCreator, string fileSuffix) : base(streamCreator, fileSuffix) { }

		protected override StreamWriter GetWriter(Stream stream)
		{
			return new StreamWriter(stream);
		}
	}
}
