/*
 * Supplies BinaryWriter instances to the FileWriterWrapper base and passes the stream creator and
 * file suffix through to it.
 */
using System.IO;

namespace Telvanex.Data
{
    public class BinaryWriterWrapper : FileWriterWrapper<BinaryWriter>
    {
        public BinaryWriterWrapper(IExportStreamCreator BinaryCreator, string fileSuffix) : base(BinaryCreator, fileSuffix)
        {
        }

        protected override BinaryWriter GetWriter(Stream stream)
        {
            return new BinaryWriter(stream);
        }
    }
}
