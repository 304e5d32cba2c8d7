using System.Buffers.Binary;
using System.Text;
using Telvanex.Shared.Units;

namespace Telvanex.Drivers;

/// <summary>
/// The Optotune lens driver board on a serial port, through <see cref="CommandDispatcher"/>.
/// Currents travel as signed 16-bit big-endian values where ±4096 stands for ± the board's
/// maximum output current, which the board reports in 1/100 mA.
/// </summary>
internal sealed class OptotuneLensDriver : IDisposable
{
    private const double RAW_FULL_SCALE = 4096;

    private readonly CommandDispatcher dispatcher = new();
    private readonly string port;
    private double maxCurrentMilliAmp;

    public OptotuneLensDriver(string port, bool dtrEnable = true)
    {
        this.port = port;
        dispatcher.DtrEnable = dtrEnable;
    }

    public bool IsConnected { get; private set; }

    /// <summary>
    /// The serial number of the board, read on Connect.
    /// </summary>
    public string Id { get; private set; } = string.Empty;

    /// <summary>
    /// Opens the port with the handshake, then reads the serial number and the maximum output
    /// current.
    /// </summary>
    public void Connect()
    {
        dispatcher.Connect(port);
        Id = Encoding.ASCII.GetString(dispatcher.CheckedSendReceive(Commands.SerialNumber).GetPayload()).TrimEnd('\0');
        maxCurrentMilliAmp = ReadInt16(Commands.GetMaxOutputCurrent) / 100.0;
        IsConnected = true;
    }

    public void Disconnect()
    {
        IsConnected = false;
        dispatcher.Disconnect();
    }

    /// <summary>
    /// Switches to current mode and returns the software current limits.
    /// </summary>
    public Range<Current> ChangeToCurrentMode()
    {
        dispatcher.CheckedSendReceive(Commands.ChangetoCurrentmode);
        return new Range<Current>(ToCurrent(ReadInt16(Commands.GetLowerSoftwareCurrentLimit)), ToCurrent(ReadInt16(Commands.GetUpperSoftwareCurrentLimit)));
    }

    public Current GetCurrent() => ToCurrent(ReadInt16(Commands.GetCurrent));

    public void SetCurrent(Current current)
    {
        var payload = new byte[2];
        BinaryPrimitives.WriteInt16BigEndian(payload, (short)Math.Round(current.ToMilliAmp() / maxCurrentMilliAmp * RAW_FULL_SCALE));
        dispatcher.CheckedSendReceive(Commands.SetCurrent, payload);
    }

    /// <summary>
    /// Drives the lens to resetCurrent (on activation and deactivation).
    /// </summary>
    public void Reset(Current resetCurrent) => SetCurrent(resetCurrent);

    public void Dispose() => dispatcher.Dispose();

    private short ReadInt16(Command command) => BinaryPrimitives.ReadInt16BigEndian(dispatcher.CheckedSendReceive(command).GetPayload());

    private Current ToCurrent(short raw) => Current.FromMilliAmp(raw * maxCurrentMilliAmp / RAW_FULL_SCALE);
}
