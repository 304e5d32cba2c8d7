/*
 * Tests for the firmware updater view model and the bot drivers against an AfmBoard simulation
 * attached under the board's device interface GUID. SetUp gives each test a new board whose Files,
 * Errors, ErrInfo and ResetRequested the tests set or read, and TearDown attaches another new
 * board. The fixture runs non-parallel, and UsbBoards is reached through static calls. Updater
 * builds the MainViewModel under an inline synchronization context with a file chooser and returns
 * its log messages as a lazy view. Barcode parsing is checked under two cultures.
 */
using System.Globalization;
using System.Text;
using Lanlefen;
using NUnit.Framework;
using Telvanex.BotInterfaces;
using Telvanex.Devices;
using Telvanex.Drivers;
using Telvanex.FirmwareUpdater;
using Telvanex.FirmwareUpdater.ViewModel;
using Telvanex.PPI;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Units;
using Telvanex.ViewInterfaces;

namespace Telvanex.Tests;

[NonParallelizable]
public class BotTests
{
    private AfmBoard board;

    [SetUp]
    public void AttachBoard()
    {
        board = new AfmBoard();
        // The board attached here is the one the test inspects; drivers created later find it
        // through UsbBoards.
        UsbBoards.Attach(AfmBoard.DeviceInterfaceGuid, board);
    }

    /// <summary>Plugs in a fresh board again, as a program finds it.</summary>
    [TearDown]
    public void ReattachBoard()
    {
        UsbBoards.Attach(AfmBoard.DeviceInterfaceGuid, new AfmBoard());
    }

    /// <summary>The updater as App joins it, with a file dialog that picks <paramref name="file"/>; returns its log.</summary>
    private static (MainViewModel, IEnumerable<string>) Updater(string file = null)
    {
        var previous = SynchronizationContext.Current;
        // The inline context runs posted callbacks at once on the calling thread, so anything the
        // view model posts while it is being built runs before this method returns; the previous
        // context is restored in finally.
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        try
        {
            var viewModel = new MainViewModel(new FileChooser { FileName = file }, new ProdFactory());
            // The deferred Select over the collection also reflects messages that commands
            // executed later add to it.
            return (viewModel, viewModel.LogCollection.Collection.Select(i => i.Message));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    [Test]
    public void UpdateFirmwareWritesImageAndCrcToTheBoard()
    {
        // 1300 bytes of a repeating pattern, i*7 truncated to a byte.
        var image = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, image);
        var (updater, log) = Updater(path);

        updater.CmdUpdateFirmware.Execute(null);

        var crc = new AfmController(null).Crc32(image);
        Assert.That(board.Files["afmctrl.bin"], Is.EqualTo(image));
        // crcref.bin is expected to hold the bytes of BitConverter in reverse order, which is
        // big-endian on a little-endian machine.
        Assert.That(board.Files["crcref.bin"], Is.EqualTo(BitConverter.GetBytes(crc).Reverse().ToArray()));
        // 0xCBF43926 is the standard CRC-32 check value for "123456789", so this confirms the
        // algorithm itself.
        Assert.That(new AfmController(null).Crc32(Encoding.ASCII.GetBytes("123456789")), Is.EqualTo(0xCBF43926));
        Assert.That(log, Does.Contain("Firmware update completed."));
        File.Delete(path);
    }

    [Test]
    public void ShowVersionLogsTheBoardInfo()
    {
        board.ErrInfo = "AFM ctrl fw 5.2 (build 77)";
        var (updater, log) = Updater();

        updater.CmdShowVersion.Execute(null);

        Assert.That(log, Does.Contain("AFM ctrl fw 5.2 (build 77)"));
    }

    [Test]
    public void RebootResetsTheBoard()
    {
        var (updater, log) = Updater();

        updater.CmdReboot.Execute(null);

        Assert.That(board.ResetRequested, Is.True);
        Assert.That(log, Does.Contain("Done. Please reboot the printer as follows:"));
    }

    [Test]
    public void JobWithoutBoardReportsDeviceNotFound()
    {
        // With nothing attached under the GUID, the command logs the not-found message.
        UsbBoards.Detach(AfmBoard.DeviceInterfaceGuid);
        var (updater, log) = Updater();

        updater.CmdShowVersion.Execute(null);

        Assert.That(log, Does.Contain("Device not found. Make sure the printer is turned on and connected."));
    }

    [Test]
    public void MoveOutOfRangeKeepsItsErrorCodeOthersAreWrapped()
    {
        var controller = new AfmController(ex => { });
        controller.Connect();
        try
        {
            // Errors maps a command to the error the board answers with; AxisMoveOutOfRange
            // reaches the caller as a BotException that keeps that code.
            board.Errors[PrinterCommand.CtrlsaBeginMove] = PrinterError.AxisMoveOutOfRange;
            var ex = Assert.Throws<BotException>(() => controller.BeginMove(0, 500, 1));
            Assert.That(ex.ErrorCode, Is.EqualTo((int)PrinterError.AxisMoveOutOfRange));

            // A different error code is wrapped instead, and its message is expected to mention a
            // wrong camera view.
            board.Errors[PrinterCommand.CtrlsaBeginMove] = (PrinterError)40;
            ex = Assert.Throws<BotException>(() => controller.BeginMove(0, 500, 1));
            Assert.That(ex.Message, Does.Contain("wrong camera view"));
        }
        finally
        {
            controller.Disconnect();
        }
    }

    [Test]
    public void BotDriverReadsThePositionAfterAMove()
    {
        var bot = new BotDriver(ex => { }, null);
        try
        {
            bot.BeginSetPosition(BotDriver.StageAxes.Z, 12.5, 500);
            // The two-argument overload moves X and Y together; the wait then polls all three axes
            // for up to 2000 ms.
            bot.BeginSetPosition(40, 60, 2000);
            var axes = new[] { BotDriver.StageAxes.X, BotDriver.StageAxes.Y, BotDriver.StageAxes.Z };
            Assert.That(SpinWait.SpinUntil(() => !axes.Any(bot.IsAxisMoving), 2000), Is.True);

            bot.GetCurrentPos(out var x, out var y, out var z);
            Assert.That((x, y, z), Is.EqualTo((40d, 60d, 12.5d)));
        }
        finally
        {
            bot.Close();
        }
    }

    /// <summary>Bot.Move's Z move: the driver goes to the sample centre, then starts Z with no wait delegate.</summary>
    [Test]
    public void BotDriverMovesZWithoutAWaitDelegate()
    {
        // With a second delegate that returns false, BeginSetPositionZSpecial is expected to
        // return false and still move Z to 10.
        var bot = new BotDriver(ex => { }, (z, pos, ct) => false);
        try
        {
            Assert.That(bot.BeginSetPositionZSpecial(10, 500, default), Is.False);
            Assert.That(SpinWait.SpinUntil(() => !bot.IsAxisMoving(BotDriver.StageAxes.Z), 2000), Is.True);
            bot.GetCurrentPos(out _, out _, out var z);
            Assert.That(z, Is.EqualTo(10d));
        }
        finally
        {
            bot.Close();
        }
    }

    /// <summary>The scripts the bot runs keep a point as decimal separator where the culture writes a comma.</summary>
    [Test, SetCulture("de-DE")]
    public void BotScriptsWriteNumbersWithAPointUnderACommaCulture()
    {
        var speed = Velocity.FromDistance(Length.FromMillimeter(0.5));
        // Under de-DE, 1.5 would be written as 1,5, which would clash with the comma-separated
        // script fields.
        Assert.That(BotScriptingHelper.LinAbs(Length.FromMillimeter(1.5), speed), Is.EqualTo("{op:move_lin_abs,axis:0,targetpos:1.5,speed:0.5}"));
        Assert.That(BotScriptingHelper.Approach(Length.FromMillimeter(1.5), Length.FromMillimeter(2), speed, speed, Length.FromMillimeter(0.25), speed),
            Does.Contain("approach_pos:1.5,").And.Contain("retract_height:0.25,"));
        Assert.That(BotScriptingHelper.LimitTrigger(0.25, BotScriptingHelper.LimitTriggerSignals.Deflection), Does.Contain("limit:0.25,"));
    }

    /// <summary>Align Beam: the beam centre from the head configuration lies where Bot accepts it (0..1000 µm).</summary>
    [Test]
    public void BotDriverReadsTheLaserCentreFromTheHeadConfiguration()
    {
        var bot = new BotDriver(ex => { }, null);
        try
        {
            var (x, y) = bot.ReadLaserCenterPos();
            // The test checks only the 0..1000 bounds, not exact values.
            Assert.That(new[] { x, y }, Has.All.GreaterThan(0f).And.LessThan(1000f));
        }
        finally
        {
            bot.Close();
        }
    }

    /// <summary>Drop Probe, then Grip Probe: opening and closing the gripper mounts a probe again.</summary>
    [Test]
    public void ProbeIsPresentAgainOnceTheGripperClosesAfterADrop()
    {
        var bot = new BotDriver(ex => { }, null);
        try
        {
            // After ReleaseProbe no probe is present; opening and then closing the gripper makes
            // one present again.
            bot.ReleaseProbe();
            Assert.That(bot.IsProbePresent().Item1, Is.False);

            bot.GripperControl(true);
            bot.GripperControl(false);
            Assert.That(bot.IsProbePresent().Item1, Is.True);
        }
        finally
        {
            bot.Close();
        }
    }

    [Test]
    public void BarcodeParsesVersionOneAndTwoAndRefusesMalformed()
    {
        // Fields end with '<', and the first field gives the version.
        static CantileverBarcodeV1 Parse(string s) => new CantileverBarcodeV1(Encoding.ASCII.GetBytes(s));

        var v1 = Parse("1<Lanlefen<probes/a<1234<Tip A<2<200<30<75000<30000<100<5<");
        // Version 1 maps the second field to Manufacturer, the fourth to the serial, the fifth to
        // CantileverName, the sixth to SpringConstant and the twelfth to QLiquid.
        Assert.That((v1.Manufacturer, v1.CantileverName, v1.LanlefenSerialNumber, v1.SpringConstant, v1.QLiquid),
            Is.EqualTo(("Lanlefen", "Tip A", 1234u, 2d, 5d)));

        var v2 = Parse("2<WAFER-01<T77<4321<300<LOT9<2024-05-01<");
        // Version 2 maps the second field to the wafer name, the third to IontipId, the fourth to
        // the serial, the fifth to the aperture and the seventh to the manufactured date.
        Assert.That((v2.WaferLongName, v2.IontipId, v2.LanlefenSerialNumber, v2.AperatureSizeNanoMeters, v2.ManufacturedDate),
            Is.EqualTo(("WAFER-01", "T77", 4321u, 300d, "2024-05-01")));

        var culture = CultureInfo.CurrentCulture;
        // Barcode numbers use a point, and they are expected to parse the same under a
        // comma-decimal culture: 0.2 stays 0.2.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.That(Parse("1<Lanlefen<probes/a<1234<Tip A<0.2<200<30<75000<30000<100<5<").SpringConstant, Is.EqualTo(0.2));
            Assert.That(Parse("2<WAFER-01<T77<4321<300.5<LOT9<2024-05-01<").AperatureSizeNanoMeters, Is.EqualTo(300.5));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // A truncated version-1 code and an unknown version 3 both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => Parse("1<Lanlefen<probes/a<"));
        Assert.Throws<ArgumentException>(() => Parse("3<x<"));
    }

    /// <summary>
    /// Serves as both the view factory and the dialog it creates; ShowDialog reports acceptance
    /// when a file name was set.
    /// </summary>
    private class FileChooser : IViewFactory, IOpenFileDialog
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        public string Filter { get; set; }
        public bool? ShowDialog() => FileName != null;
        public IOpenFileDialog CreateOpenFileDialog() => this;
    }

    private class InlineContext : SynchronizationContext
    {
        /// <summary>
        /// Runs each posted callback synchronously on the posting thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => d(state);
    }
}
