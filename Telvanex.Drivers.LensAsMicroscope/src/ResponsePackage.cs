namespace Telvanex.Drivers;

/// <summary>
/// A decoded reply. The payload can only be read when State is Ok.
/// </summary>
internal class ResponsePackage
{
    /// <summary>
    /// Completes commands that expect no reply.
    /// </summary>
    public static ResponsePackage None { get; } = new(null!, ResponseStates.Ok, Array.Empty<byte>());

    private readonly byte[] payload;

    public Response Response { get; }
    public ResponseStates State { get; }

    public ResponsePackage(Response response, ResponseStates state, byte[] payload)
    {
        Response = response;
        State = state;
        this.payload = payload;
    }

    public byte[] GetPayload()
    {
        if (State != ResponseStates.Ok)
        {
            throw new InvalidOperationException($"The response '{Response?.Description}' has no valid payload: {State}");
        }

        return payload;
    }
}
