/*
 * Covers what a firmware updater uses: connect, idle, error text, CRC-32, file writes and reboot.
 */
using System.IO;

namespace Telvanex.BotInterfaces;

public interface IRequiredByFirmwareUpdater
{
    void Connect();
    void Disconnect();

    string GetErrInfo();
    void EnterIdle();

    uint Crc32(byte[] message);
    void WriteFile(string fileName, Stream r);
    void WriteFile(string fileName, byte[] content);
    void Reboot();
}
