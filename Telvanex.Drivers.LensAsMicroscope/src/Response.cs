using System.Diagnostics;
using System.Text;

namespace Telvanex.Drivers;

/// <summary>
/// One expected reply: the UTF-8 id, then payloadSize bytes, then a 2-byte CRC unless hasCrc is
/// false. The trailing CR LF is removed by the dispatcher before decoding.
/// </summary>
[DebuggerDisplay("{Description}")]
internal class Response
{
    private readonly byte[] responseId;
    private readonly int payloadSize;
    private readonly bool hasCrc;

    public string Description { get; }

    public Response(string responseId, int payloadSize, string name, bool hasCrc = true)
    {
        this.responseId = Encoding.UTF8.GetBytes(responseId);
        this.payloadSize = payloadSize;
        this.hasCrc = hasCrc;
        Description = name;
    }

    public byte[] GetResponseId() => (byte[])responseId.Clone();

    /// <summary>
    /// False with no package when data does not start with this id or is not as long as this
    /// reply; otherwise the decoded package, whose State tells whether the CRC was right.
    /// </summary>
    public bool TryDecode(byte[] data, out ResponsePackage? package)
    {
        if (data.Length != responseId.Length + payloadSize + (hasCrc ? 2 : 0) || !data.AsSpan(0, responseId.Length).SequenceEqual(responseId))
        {
            package = null;
            return false;
        }

        package = Decode(data);
        return true;
    }

    public ResponsePackage Decode(byte[] data)
    {
        byte[] message = data;
        if (hasCrc && (data.Length < 2 || !CRC.IBM16.CheckCrc(data, out message)))
        {
            return new ResponsePackage(this, ResponseStates.CrcCheckFailed, Array.Empty<byte>());
        }

        if (message.Length != responseId.Length + payloadSize)
        {
            return new ResponsePackage(this, ResponseStates.UnexpectedPayloadSize, Array.Empty<byte>());
        }

        return new ResponsePackage(this, ResponseStates.Ok, message[responseId.Length..]);
    }
}
