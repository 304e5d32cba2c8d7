/*
 * Acts as the view model for the firmware updater window. It builds a log, three always-enabled
 * commands and a model that wraps a device object from the injected bot factory, then reads the
 * entry assembly version for the title. Each command runs one model operation and sends any
 * exception to a shared handler, so failures become log entries instead of escaping. That handler
 * is also passed to the bot factory, so device-reported errors take the same path.
 */
using Telvanex.BotInterfaces;
using Telvanex.CommonViewModel;
using Telvanex.FirmwareUpdater.Model;
using Telvanex.LogCollection.Model;
using Telvanex.LogCollection.ViewModel;
using Telvanex.ViewInterfaces;
using System;
using System.Reflection;

namespace Telvanex.FirmwareUpdater.ViewModel;

public class MainViewModel : BaseViewModel
{
    private readonly IViewFactory _viewFactory;
    private readonly MainModel _model;
    private readonly LogItemCollection _logModel;

    public MainViewModel(IViewFactory viewFactory, IBotFactory botFactory)
    {
        _viewFactory = viewFactory;
        _logModel = new LogItemCollection(1000);
        LogCollection = new LogCollectionViewModel(_logModel);
        CmdShowVersion = new Command(() => true, ExecuteShowVersion);
        CmdUpdateFirmware = new Command(() => true, ExecuteUpdateFirmware);
        CmdReboot = new Command(() => true, ExecuteReboot);

        // _logModel is assigned before this, so ErrorHandler can already write to it if the bot
        // reports an error during or after creation.
        _model = new MainModel(botFactory.Create(ErrorHandler), _logModel);
        RetrieveVersionInfo();
    }

    private void RetrieveVersionInfo()
    {
        // GetEntryAssembly can return null, and then both version numbers keep their default of 0.
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        if (version != null)
        {
            MajorVersion = version.Major;
            MinorVersion = version.Minor;
        }
    }

    public LogCollectionViewModel LogCollection { get; }

    private void ErrorHandler(Exception ex)
    {
        // Matching is a case-insensitive substring test and the first match wins, so "Device Not
        // Found (5)" logs the hint. Any other message logs the full ToString, including the stack
        // trace.
        if (ex.Message.ToLowerInvariant().Contains("device not found"))
        {
            _logModel.Add(new LogItem(DateTime.Now, "Device not found. Make sure the printer is turned on and connected."));
            return;
        }

        if (ex.Message.ToLowerInvariant().Contains("handle is invalid"))
        {
            _logModel.Add(new LogItem(DateTime.Now, "Device not accessible. Make sure that no other printer application (like CAPA) is running."));
            return;
        }

        _logModel.Add(new LogItem(DateTime.Now, ex.ToString()));
    }

    public Command CmdShowVersion { get; }

    private void ExecuteShowVersion()
    {
        try
        {
            _model.ReadFirmwareVersion();
        }
        catch (Exception ex)
        {
            ErrorHandler(ex);
        }
    }

    public Command CmdUpdateFirmware { get; }

    private void ExecuteUpdateFirmware()
    {
        try
        {
            var selector = _viewFactory.CreateOpenFileDialog();
            selector.Filter = "Firmware binaries|*.bin|All Files|*.*";
            var result = selector.ShowDialog();
            // ShowDialog returns a nullable bool, so both cancel (false) and null skip the update.
            if (result == true)
            {
                _logModel.Add(new LogItem(DateTime.Now, "Selected file: '" + selector.FileName + "'"));
                _model.UpdateFirmware(selector.FileName);
            }
        }
        catch (Exception ex)
        {
            ErrorHandler(ex);
        }
    }

    public Command CmdReboot { get; }

    private void ExecuteReboot()
    {
        try
        {
            _model.Reboot();
        }
        catch (Exception ex)
        {
            ErrorHandler(ex);
        }
    }

    public int MajorVersion { get; private set; } = 0;

    public int MinorVersion { get; private set; } = 0;

    public string VersionString => $"CERES Firmware Updater v{MajorVersion}.{MinorVersion}";
}

public interface IBotFactory
{
    IRequiredByFirmwareUpdater Create(Action<Exception> errorHandler);
}

public interface IViewFactory
{
    IOpenFileDialog CreateOpenFileDialog();
}
