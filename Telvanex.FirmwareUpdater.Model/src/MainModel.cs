/*
 * Drives a connected device through firmware tasks: reading its error info, uploading a firmware
 * binary together with its CRC, and sending a reboot request, logging each step to a shared log
 * collection. Each public method opens its own connection and closes it in a finally block, so the
 * methods need no particular call order and a failed step still disconnects. Errors from
 * connecting, reading the file or writing propagate to the caller. A failed idle request, reboot
 * command or disconnect is tolerated. After a successful upload, the binary's file name is
 * prepended to a local history file.
 */
using Telvanex.BotInterfaces;
using Telvanex.LogCollection.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Telvanex.FirmwareUpdater.Model;

public class MainModel
{
    private readonly IRequiredByFirmwareUpdater _bot;
    private readonly LogItemCollection _logModel;

    public MainModel(IRequiredByFirmwareUpdater bot, LogItemCollection logModel)
    {
        _bot = bot;
        _logModel = logModel;
        // The first log entry marks when this model was created.
        _logModel.Add(new(DateTime.Now, "Started"));
    }

    /// <summary>
    /// Used in every finally block so that a disconnect error cannot replace the exception that
    /// caused the unwinding.
    /// </summary>
    private void DisconnectAndIgnoreExceptions()
    {
        try
        {
            _bot.Disconnect();
        }
        catch (Exception)
        {
        }
    }

    private void WriteFirmwareHistory(string pathToFirmwareBinary)
    {
        try
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string note = Path.GetFileNameWithoutExtension(pathToFirmwareBinary);
            // History is only kept when this directory already exists. Any I/O error here is
            // swallowed so it cannot fail an upload that already succeeded.
            if (Directory.Exists(@"D:\Telvanex\"))
            {
                List<string> lines = new();
                if (File.Exists(@"D:\Telvanex\FirmwareHistory.txt"))
                {
                    lines = File.ReadAllLines(@"D:\Telvanex\FirmwareHistory.txt").ToList();
                }
                // Inserting at index 0 keeps the newest entry first, for example "2024-01-31
                // 09:15:00 fw_v2".
                lines.Insert(0, $"{now} {note}");
                File.WriteAllLines(@"D:\Telvanex\FirmwareHistory.txt", lines);
            }
        }
        catch
        {

        }
    }

    public void ReadFirmwareVersion()
    {
        try
        {
            _bot.Connect();
            string errInfo = _bot.GetErrInfo();
            _logModel.Add(new(DateTime.Now, errInfo));
        }
        finally
        {
            DisconnectAndIgnoreExceptions();
        }
    }

    public void UpdateFirmware(string pathToFirmwareBinary)
    {
        try
        {
            _bot.Connect();

            try
            {
                // A failed idle request is logged and the upload continues.
                _bot.EnterIdle();
            }
            catch (Exception ex)
            {
                _logModel.Add(new LogItem(DateTime.Now, $"Ignored error: {ex.Message}"));
            }

            _logModel.Add(new(DateTime.Now, $"Reading firmware data..."));
            // The file is read fully here for the CRC and opened again below as a stream for the
            // upload.
            var clientFileBinaryBytes = File.ReadAllBytes(pathToFirmwareBinary);

            _logModel.Add(new(DateTime.Now, $"Calculating CRC..."));
            var clientFileBinaryCrcUInt = _bot.Crc32(clientFileBinaryBytes);
            _logModel.Add(new(DateTime.Now, $"CRC is: {clientFileBinaryCrcUInt.ToString("X8")}"));
            using (var stream = File.OpenRead(pathToFirmwareBinary))
            {
                _logModel.Add(new(DateTime.Now, $"Writing firmware data..."));
                _bot.WriteFile("afmctrl.bin", stream);
            }

            // The CRC is reordered from the machine's byte order before it is written. On a
            // little-endian machine 0x12345678 gives 78 56 34 12, which reverses to 12 34 56 78.
            var serverFileBinaryCrc = BitConverter.GetBytes(clientFileBinaryCrcUInt).Reverse().ToArray();
            _logModel.Add(new(DateTime.Now, $"Writing CRC..."));
            _bot.WriteFile("crcref.bin", serverFileBinaryCrc);
            _logModel.Add(new(DateTime.Now, $"Firmware update completed."));
            _logModel.Add(new(DateTime.Now, $"You must reboot the printer to activate the new version."));
            // Runs only when both writes succeed, because any earlier exception skips it.
            WriteFirmwareHistory(pathToFirmwareBinary);
        }
        finally
        {
            DisconnectAndIgnoreExceptions();
        }
    }

    public void Reboot()
    {
        try
        {
            _bot.Connect();
            _logModel.Add(new(DateTime.Now, "Sending reboot command..."));
            try
            {
                // Errors from the reboot command are discarded, so the manual steps below are
                // always logged once the connection succeeds.
                _bot.Reboot();
            }
            catch (Exception)
            {
            }
            _logModel.Add(new(DateTime.Now, "Done. Please reboot the printer as follows:"));
            _logModel.Add(new(DateTime.Now, "1. Remove the USB cable labeled 'STAGE CTRL' at the back of the printer PC"));
            _logModel.Add(new(DateTime.Now, "2. Turn off the controller (power button at the front of the lowest box in the rack)"));
            _logModel.Add(new(DateTime.Now, "3. Wait approximately 10 seconds"));
            _logModel.Add(new(DateTime.Now, "4. Turn on the controller"));
            _logModel.Add(new(DateTime.Now, "5. Reconnect the USB cable"));
            _logModel.Add(new(DateTime.Now, "6. Exit the Firmware Updater before starting CAPA"));
        }
        finally
        {
            DisconnectAndIgnoreExceptions();
        }
    }
}
