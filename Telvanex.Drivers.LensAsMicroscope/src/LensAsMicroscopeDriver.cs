using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Interfaces;
using log4net;

using CurrentRange = Telvanex.Shared.Units.Range<Telvanex.Shared.Units.Current>;

namespace Telvanex.Drivers;

/// <summary>
/// This is a driver for an Optotune Lens.
/// This driver is specific to a lens as a microscope driver.
/// </summary>
public sealed class LensAsMicroscopeDriver : IConnectableMicroscopeDriver, ILensAsMicroscopeDriverContains
{
    /// <summary>
    /// Pause between consecutive serial commands after connecting and after switching to current
    /// mode, so the lens is not sent the next command while still busy with the previous one.
    /// </summary>
    private const int MILLISECONDS_TO_WAIT_BEFORE_COMMAND = 400;

    private OptotuneLensDriver? lensDriver;

    private LensAsMicroscopeSettingsV1? settings;

    readonly ILog logger;

    public static Current DefaultCurrentIncrement => Current.FromMilliAmp(0.7d);


    public bool IsActive { get; private set; } = false;

    public double CameraAdapterMagnification => 1;

    public Range<Length> FocusPositionRange { get; }

    public bool IsConnected => lensDriver!.IsConnected;

    public string Id => lensDriver!.Id;

    public LensAsMicroscopeDriver(string port, bool dtrEnable = true)
    {
        logger = LogFactory.GetLogger(typeof(LensAsMicroscopeDriver));
        lensDriver = new(port, dtrEnable);
    }

    public event Action? OnExternalZPositionChange;

    public void SetFocusPosition(Length focusPosition)
    {
        OnExternalZPositionChange?.Invoke();
    }

    public event Action? OnMagnificationChange;

    public void SetMagnification(double magnification)
    {
        OnMagnificationChange?.Invoke();
    }

    public void Connect()
    {
        try
        {
            lensDriver!.Connect();
            Thread.Sleep(MILLISECONDS_TO_WAIT_BEFORE_COMMAND);
            CurrentRange = lensDriver.ChangeToCurrentMode();
            Thread.Sleep(MILLISECONDS_TO_WAIT_BEFORE_COMMAND);
            ActualCurrent = lensDriver.GetCurrent();
            settings?.ActualCurrent.SynchFromExtern(ActualCurrent);
        }
        catch (Exception e1)
        {
            logger.Error("Error while connecting to lens", e1);
            // A failed connect is rolled back by disconnecting; if that also fails, both
            // exceptions are raised together, otherwise the original exception is rethrown
            // unchanged.
            try
            {
                lensDriver!.Disconnect();
            }
            catch (Exception e2)
            {
                logger.Error("Error while disconnecting after failed connect", e2);
                throw new AggregateException(e1, e2);
            }
            throw;
        }
    }

    Current? currentBeforeDeactivation; // current is remembered when deactivating and re-applied when activating
    Current actualCurrent;
    CurrentRange currentRange;

    public void Activate()
    {
        if (IsActive)
            return;
        // Restores the current saved by Deactivate; on the first activation nothing was saved, so
        // the lens starts at 0 mA.
        ResetLens(currentBeforeDeactivation ?? Current.FromMilliAmp(0)); // if no current was saved, set to 0
        // Clears the saved value so a later Activate without an intervening Deactivate cannot
        // re-apply a stale current.
        currentBeforeDeactivation = null;
        IsActive = true;
    }

    public void Deactivate()
    {
        if (!IsActive)
            return;
        // ActualCurrent is read before ResetLens overwrites it with the current reported after the
        // reset.
        currentBeforeDeactivation = ActualCurrent; // save current
        ResetLens(Current.FromMilliAmp(0)); // set current to 0 for safety
        IsActive = false;
    }

    public void Disconnect()
    {
        // Deactivating first stores the drive current and drives the lens to 0 mA before the port
        // is closed.
        Deactivate();
        lensDriver!.Disconnect();
    }

    public bool CanApplySettings(XmlNode node)
    {
        return LensAsMicroscopeSettingsV1.CanRead(node, Id);
    }

    internal OptotuneLens? CalibratedLens { get; private set; } = null;

    /// <summary>
    /// The parsed lens becomes CalibratedLens and the lens of the settings (ReadActiveSettings seeds
    /// new ones with it), so the active lens is the one the settings calibrate and store.
    /// errorReporter is never used.
    /// </summary>
    public void ApplySettings(XmlNode node, Action<string> errorReporter)
    {
        LensAsMicroscopeSettingsV1 settings = new(Id);
        using (XmlNodeReader reader = new XmlNodeReader(node))
        {
            reader.EnforceRead("");
            settings.ReadXml(reader);
        }
        CalibratedLens = settings.MagnifyingLens;
        this.settings?.SetLens(CalibratedLens);
    }

    public void BindSettings(IMicroscopeSettings settings)
    {
        LensAsMicroscopeSettingsV1 lensSettings = (LensAsMicroscopeSettingsV1)settings;
        lensSettings.BindTo(this);
        this.settings = lensSettings;
    }



    public LensInfo? GetActiveLens()
    {
        return CalibratedLens;
    }

    public double? GetOptovarMagnification()
    {
        return null;
    }

    /// <summary>
    /// Creates settings on first call when none were bound, holding the calibrated lens if one was
    /// applied, so this never returns null.
    /// </summary>
    public IMicroscopeSettings ReadActiveSettings()
    {
        if (settings == null)
        {
            settings = new LensAsMicroscopeSettingsV1(Id);
            if (CalibratedLens != null)
            {
                settings.SetLens(CalibratedLens);
            }
        }
        return settings;
    }

    public void BeginMoveFocus(double umPerS)
    {
        throw new NotSupportedException("Moving the focus is not supported by this driver");
    }

    public Length GetFocusPosition()
    {
        return Length.Zero;
    }

    public void StopMoveFocus()
    {
        throw new NotSupportedException("Moving the focus is not supported by this driver");
    }

    public void Dispose()
    {
        // Disconnect errors during disposal are logged and suppressed so the lens driver is still
        // disposed; after this, members that use lensDriver will throw.
        if (lensDriver != null)
        {
            try
            {
                lensDriver.Disconnect();
            }
            catch (Exception e)
            {
                logger.Debug("Error while disconnecting", e);
            }
            lensDriver.Dispose();
            lensDriver = null;
        }
    }

    public Current ActualCurrent { get => actualCurrent; set => actualCurrent = value; }
    public CurrentRange CurrentRange { get => currentRange; set => currentRange = value; }

    public Action<Current>? OnLensCurrentChanged { get; set; } // argument: target current, called on a background thread right after the command is sent

    private readonly object setCurrentLock = new();
    private Task setCurrentTask = Task.CompletedTask;


    public void SetCurrent(Current c)
    {
        // The serial command runs off the calling thread, so SetCurrent returns before the lens
        // has changed; commands are queued and sent one after another in call order.
        lock (setCurrentLock)
        {
            setCurrentTask = setCurrentTask.ContinueWith(_ =>
            {
                lensDriver!.SetCurrent(c);
                OnLensCurrentChanged?.Invoke(c);
                return c;
            }, TaskScheduler.Default).ContinueWith(SynchBack);
        }
    }

    private void ResetLens(Current resetCurrent)
    {
        if (!lensDriver!.IsConnected)
            throw new InvalidOperationException("Optotune Lens Driver is not connected");
        lensDriver.Reset(resetCurrent);
        // The stored current is the value read back from the lens, not the requested one.
        ActualCurrent = lensDriver.GetCurrent();
        if (settings == null)
            return;
        settings!.ActualCurrent.SynchFromExtern(ActualCurrent);
    }

    private void SynchBack(Task<Current> task)
    {
        if(task.IsCompletedSuccessfully)
        {
            ActualCurrent = task.Result;
        }
        settings?.ActualCurrent.SynchFromExtern(ActualCurrent);
    }
}
