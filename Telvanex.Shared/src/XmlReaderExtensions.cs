using System.Runtime.Serialization;
using System.Xml;

namespace Telvanex.Shared {
    public static class XmlReaderExtensions {
        /// <summary>
        /// Reads the next node and throws when the reader is at the end.
        /// </summary>
        /// <exception cref="SerializationException">thrown if there is no next node</exception>
        public static void EnforceRead(this XmlReader reader, string errorMessage = null) {
            if (!reader.Read()) {
                throw new SerializationException(errorMessage);
            }
        }
    }
}
