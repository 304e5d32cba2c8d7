/*
 * Feeds live machine readings into StatusInfo entries held by StatusManagerVM: stage position and
 * nearest plate point, laser ADC values, pressure, temperature, potentiostat potential and
 * current, ejected ink, content height and serial numbers. RegisterInitializations hands Init and
 * Shutdown to the InitializationManager. Init creates the entries, adds them to the status manager
 * and subscribes to device events, the position and deflection streams and a 1.2 s timer, so the
 * update methods rely on Init having run. Pressure has no feed of its own and is refreshed from
 * each deflection update.
 */
using Telvanex.Base.Plates;
using Telvanex.Classes;
using Telvanex.Devices;
using static Telvanex.Devices.Bot;
using Telvanex.Initialization;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;

using System;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

using static Telvanex.Tools.PotentiostatToolVM;

namespace Telvanex.StatusManager
{
  public class SystemInfoReporter
  {
    private readonly StatusManagerVM statusManager;
    private readonly IStageController stageController;
    private readonly PressureController pressureController;
    /// <summary>
    /// Guards lastPos, which stream callbacks read and replace.
    /// </summary>
    private readonly object posSync = new object();
    private readonly InitializationManager initializationManager;
    private readonly Worktable.Worktable worktable;
    internal PotentiostatToolVM potentiostatToolVM;
    private StatusInfo pressureStatus; 
    private Pos3D lastPos;
    private bool isProbeMounted;
    private StatusInfo posStatus;
    private StatusInfo pointStatus;
    private StatusInfo adcStatus;
    private StatusInfo currentStatus;    
    private StatusInfo potentialStatus;
    private StatusInfo temperatureStatus;
    private StatusInfo ejectedInkStatus;
    private StatusInfo contentHeightStatus;
    private StatusInfo tipSerialStatus;
    private StatusInfo limmatSerialNumberStatus;
    private ADCValues adcmin;
    private readonly PrintingSolutions copperSolution;
    private readonly PrintingSolutions goldSolution = PrintingSolutions.Au;
    private readonly PrintingSolutions copperBrightSolution = PrintingSolutions.Cu_Bright;
    private readonly PrintingSolutions copper_pH0_Solution = PrintingSolutions.Cu_pH0;
    private readonly PrintingSolutions otherSolution = PrintingSolutions.Other;
    private TemperatureGrabber TemperatureGrabber;
    private System.Timers.Timer Timer;
    SettingsHandler settings;
    private InkEjectionCalculator inkEjectionCalculator;

    public SystemInfoReporter(Environment env, SettingsHandler settings)
    {
      statusManager = env.StatusManager;
      stageController = env.EnvironmentModel.Bot;
      pressureController = env.DeviceManager.PressureController;
      initializationManager = env.InitManager;
      worktable = env.Worktable;
      potentiostatToolVM = env.PotentiostatVM;
      TemperatureGrabber = env.DeviceManager.TemperatureGrabber;
      this.settings = settings;
      environment = env;
    }
    Environment environment;
    log4net.ILog logger = log4net.LogManager.GetLogger(typeof(SystemInfoReporter));
    bool logNextAdcWarning = true;
    /// <summary>
    /// Each ADC channel counts as normal only when strictly between these two bounds.
    /// </summary>
    readonly int LaserLowerLimitValue = 300000;
    readonly int LaserUpperLimitValue = 980000;

    public string CurrentZ { get; }
    public string CurrentX { get; }
    public string CurrentY { get; }
    public string PointName { get; }

    /// <summary>
    /// Registers Init and Shutdown under the SysInfoCtrl resource, also listing WPF, bot, pressure
    /// device, init classes and coordinate systems. Progress display and retry are turned off.
    /// </summary>
    public void RegisterInitializations()
    {
      this.initializationManager.Register(
          "_internal_showSysInfo",
          InitializationManager.Resources.SysInfoCtrl,
          InitializationManager.Resources.WPF |
          InitializationManager.Resources.DevBot |
          InitializationManager.Resources.DevPressure |
          InitializationManager.Resources.InitClasses |
          InitializationManager.Resources.CoordinateSystems,
          Init, Shutdown,
          showProgressInUI: false, allowRetry: false);
    }

    /// <summary>
    /// Rounds to whole microamps, and a magnitude under 10 is Faulted. For example, -7.4 shows "-7
    /// μA" as Faulted, while 12.6 shows "13 μA" as Running.
    /// </summary>
    internal void UpdateCurrentValue(double value)
    {
      currentStatus.Text = "Current: " + Math.Round(value, 0).ToString() + " μA";
      if (Math.Abs(value) < 10)
      {
        currentStatus.State = ComponentState.Faulted;
      }
      else
        currentStatus.State = ComponentState.Running;
    }

    internal void UpdateInkEjection(double ejectedInk)
    {
      // Rounded to two decimals, so 0.456 shows as 0.46.
      this.ejectedInkStatus.Text = $"Ejected Ink: {Math.Round(ejectedInk, 2)}";    }

    /// <summary>
    /// Zero, negative or NaN readings count as no reading. Otherwise the value is shown with two
    /// decimals and marked Faulted when the grabber reports it out of scope.
    /// </summary>
    internal void UpdateTemperatureReadingValue(float tempCelsious, float percentageUsedPower)
    {
      if ((tempCelsious <= 0.0F) || float.IsNaN(tempCelsious))
      {
        this.temperatureStatus.Text = "Temperature: -";
        this.temperatureStatus.State = ComponentState.Faulted;
      }
      else
      {
        temperatureStatus.Text = $"Temperature: {tempCelsious:F2} °C";
        if (TemperatureGrabber.IsTemperatureOutsideOfScope(tempCelsious))
        {
          this.temperatureStatus.State = ComponentState.Faulted;
        }
        else
        {
          this.temperatureStatus.State = ComponentState.Running;
        }
      }
    }

    /// <summary>
    /// Elapsed handler of the 1.2 s timer. A failed height read shows the exception message and
    /// marks the entry Faulted instead of throwing.
    /// </summary>
    private void ReadContentHeight(object sender, ElapsedEventArgs e)
    {
      try
      {
        this.contentHeightStatus.Text = $"Content height: {BotChauffeur.GetCurrentContentHeight(this.stageController, this.worktable).ToMillimeter():F2} mm";
        this.contentHeightStatus.State = ComponentState.Running;
      }
      catch (Exception ex)
      {
        this.contentHeightStatus.Text = $"Content height: " + ex.Message;
        this.contentHeightStatus.State = ComponentState.Faulted;
      }
    }

    /// <summary>
    /// A serial of "0" leaves the label blank. The state is set to Running in every case.
    /// </summary>
    private void TipSerialNumberChanged(string serialNumber)
    {      
            if(serialNumber != "0")
            tipSerialStatus.Text = "Iontip serial: " + serialNumber;
            else
            tipSerialStatus.Text = "Iontip serial: ";
      
      tipSerialStatus.State = ComponentState.Running;
    }

    /// <summary>
    /// Compares the potential with the range for the given solution; values equal to a bound count
    /// as Running. A solution matching no branch updates the text but leaves State as it was.
    /// </summary>
    internal void UpdatePotentialValue(double value, PrintingSolutions printingSolution)
    {
      potentialStatus.Text = $"Potential : {value:F3} V";
      if (printingSolution == copperSolution || printingSolution == copperBrightSolution)
      {
        if (value < potentiostatToolVM.RecommendedMinCopper || value > potentiostatToolVM.RecommendedMaxCopper)
        {
          potentialStatus.State = ComponentState.Faulted;
        }
        else
        {
          potentialStatus.State = ComponentState.Running;
        }
      }
      else if (printingSolution == goldSolution)
      {
        if (value < potentiostatToolVM.RecommendedMinGold || value > potentiostatToolVM.RecommendedMaxGold)
        {
          potentialStatus.State = ComponentState.Faulted;
        }
        else
        {
          potentialStatus.State = ComponentState.Running;
        }
      }
      else if (printingSolution == copper_pH0_Solution)
      {
        if (value < potentiostatToolVM.RecommendedMinCopper_pH0 || value > potentiostatToolVM.RecommendedMaxCopper_pH0)
        {
          potentialStatus.State = ComponentState.Faulted;
        }
        else
        {
          potentialStatus.State = ComponentState.Running;
        }
      }
      else if (printingSolution == otherSolution)
      {
        if (value < potentiostatToolVM.AllowedMinOther || value > potentiostatToolVM.AllowedMaxOther)
        {
          potentialStatus.State = ComponentState.Faulted;
        }
        else
        {
          potentialStatus.State = ComponentState.Running;
        }
      }
    }

    /// <summary>
    /// Removes the two entries most recently created by AddPotentiostatStatusInfos.
    /// </summary>
    internal void RemovePotentiostatStatusInfos()
    {
      statusManager.Remove(this.potentialStatus);
      statusManager.Remove(this.currentStatus);
    }

    /// <summary>
    /// Creates fresh entries on every call, and the update methods write to whichever pair was
    /// created last.
    /// </summary>
    internal void AddPotentiostatStatusInfos()
    {
      potentialStatus = new StatusInfo();
      statusManager.Add(potentialStatus);
      currentStatus = new StatusInfo();
      statusManager.Add(currentStatus);
    }

    /// <summary>
    /// All entries must exist before any subscription below, because the event and stream handlers
    /// write to them.
    /// </summary>
    private void Init()
    {
      pressureStatus = new StatusInfo();
      posStatus = new StatusInfo();
      pointStatus = new StatusInfo();
      adcStatus = new StatusInfo();
      temperatureStatus = new StatusInfo();
      contentHeightStatus = new StatusInfo();
      tipSerialStatus = new StatusInfo();
      ejectedInkStatus = new StatusInfo();
      limmatSerialNumberStatus = new StatusInfo();
      this.ejectedInkStatus.Text = "Ejected Ink: 0";
      statusManager.Add(adcStatus);
      statusManager.Add(limmatSerialNumberStatus);
      statusManager.Add(tipSerialStatus);
      statusManager.Add(contentHeightStatus);
      statusManager.Add(posStatus);
      statusManager.Add(pressureStatus);
      statusManager.Add(pointStatus);
      this.statusManager.Add(ejectedInkStatus);

      // Potential and current entries and handlers are set up only when a potentiostat is present.
      if (potentiostatToolVM.IsPotentiostatPresent)
      {
        AddPotentiostatStatusInfos();
        potentiostatToolVM.PotentialValueChanged += UpdatePotentialValue;
        potentiostatToolVM.CurrentValueChanged += UpdateCurrentValue;
      }
            TemperatureGrabber.GrabbedValues += UpdateTemperatureReadingValue;
      statusManager.Add(temperatureStatus);
      ClearADCWarnLevel();
      this.inkEjectionCalculator = environment.InkEjectionCalculator;
      this.inkEjectionCalculator.OnEIChanged += UpdateInkEjection;
      // Stream rate is capped at 10, so a stream at 50 gives 10 and one at 4 stays 4.
      double streamRate = Math.Min(stageController.XYZPos.StreamFreq, 10);
      stageController.XYZPos.AddClient(streamRate, OnPosUpdate);
      stageController.DeflectionStream.AddClient(streamRate, OnDeflectionUpdate);
      this.settings.CantileverSettings.SerialNumberChanged += TipSerialNumberChanged;
      this.tipSerialStatus.Text = "Iontip serial: " + this.settings.CantileverSettings.IontipID;
      // The interval of 1000 passed to the constructor is replaced by 1200, and setting Enabled
      // already starts the timer before Start is called.
      Timer = new System.Timers.Timer(1000);
      Timer.Interval = 1200;
      Timer.Enabled = true;
      Timer.AutoReset = true;
      Timer.Elapsed += ReadContentHeight;
      Timer.Start();
    }

    /// <summary>
    /// Detaches the stream clients and stops and disposes the timer. Any failure is reported
    /// through ShowAndLog instead of being thrown.
    /// </summary>
    private void Shutdown()
    {
      try
      {
        stageController.DeflectionStream.DeleteClient(OnDeflectionUpdate);
        stageController.XYZPos.DeleteClient(OnPosUpdate);
        Timer?.Stop();
        Timer?.Dispose();
      }
      catch (Exception x)
      {
        StatusManagerVM.ShowAndLog(x);
      }
    }

    internal void UpdateLimmatSerialNumberStatus(string limmatSerialNumber)
    {
      this.limmatSerialNumberStatus.Text = "System serial: " + limmatSerialNumber;
    }

    internal void SetProbeMountStatus(bool isMounted)
    {
      isProbeMounted = isMounted;
    }

    /// <summary>
    /// A zero level is shown as (0k, 0k) in the "Maximized Values" part of the laser text.
    /// </summary>
    internal void ClearADCWarnLevel()
    {
      SetADCWarnLevel(new ADCValues(0, 0));
    }

    internal void SetADCWarnLevel(ADCValues adcvalues)
    {
      adcmin = adcvalues;
    }

    /// <summary>
    /// Shows X, Y and Z in millimetres with three decimals, then updates the nearest point label.
    /// </summary>
    private void OnPosUpdate(ChoppedInfo<Pos3D> update)
    {
      var pos = update.Value;
      var xy = pos.ToXY();

      posStatus.Text = $"(x,y,z): {xy.X.ToMillimeter():F3}mm, {xy.Y.ToMillimeter():F3}mm, {pos.Z.ToMillimeter():F3}mm";
      UpdatePointName(pos);
    }

    /// <summary>
    /// Updates the name of the point in the SysInfo Ctrl
    /// </summary>
    private void UpdatePointName(Pos3D p3d)
    {
      Length lastx, lasty;
      lock (posSync)
      {
        lastx = lastPos.X;
        lasty = lastPos.Y;
        lastPos = p3d;
      }
      if (lastx.CompareTo(p3d.X) != 0 || lasty.CompareTo(p3d.Y) != 0)
      {
        if (pointStatus.Text != null)
          pointStatus.Text = null;

        return;
      }

      if (pointStatus.Text != null)
        return;

      // At rest, show nearest point
      Task.Run(() => UpdatePointNameTask(p3d)).ContinueWith(Base.Utils.TaskUtils.LogAsyncExceptions<SystemInfoReporter>);
    }


    /// <summary>
    /// Updates the name of the point in the sysinfo box
    /// </summary>
    private void UpdatePointNameTask(Pos3D p3d)
    {
      var xy = p3d.ToXY();
      IPlate plate = worktable.GetPlateFromPos(xy, out PlatePos2D local);
      if (plate is null)
        return;

      if (!UserPlate.FindPointPattern(plate, local, out var pattern, out var _))
        return;

      string name = null;
      if (pattern.FindNearestPoint(local, out int vertidx, out int horzidx))
        name = $"Closest point: {Base.Utils.PlateUtils.GetNameFromNumber(horzidx)}{vertidx} ({horzidx},{vertidx})";

      pointStatus.Text = name;
    }

    /// <summary>
    /// Builds the laser text, sets its display size, works out the warning state, logs the first
    /// warning of an episode and then refreshes pressure.
    /// </summary>
    private void OnDeflectionUpdate(ChoppedInfo<ADCValues> update)
    {
      var adc0 = update.Value.ADC0;
      var adc1 = update.Value.ADC1;

      var sb = new StringBuilder();
      sb.Append("Laser signal: ");
      // A channel sum of zero or less is reported as "no signal" instead of a deflection in mV.
      if ((adc0 + adc1) > 0)
        sb.AppendFormat("{0:F1} mV ", update.Value.Deflection * 1000);
      else
        sb.Append("no signal ");
      sb.AppendFormat("({0,3}k,{1,3}k)", adc0 / 1000, adc1 / 1000);
      if (!isProbeMounted)
        sb.Append(", no probe");
      sb.AppendFormat(". Maximized Values: ({0,3}k,{1,3}k).", adcmin.ADC0 / 1000, adcmin.ADC1 / 1000);

      adcStatus.Text = sb.ToString();
      // Width grows with the text at 5.3 per character, so 100 characters give 530.
      adcStatus.Size = (int)(sb.Length * 5.3);

      // A warning is raised when either channel is zero, both are at or above 1048425, the larger
      // is at or above 1048425 with a gap over 838740, or either channel lies outside the open
      // range (300000, 980000). For example, 500000 and 990000 warn, while 500000 and 600000 do
      // not.
      bool zero = (adc0 == 0) || (adc1 == 0);
      bool warnLimit = (adc0 >= 1048425) && (!(adc1 < 1048425));
      bool warnDelta = (Math.Max(adc0, adc1) >= 1048425) && (Math.Abs(adc0 - adc1) > 838740);
      bool warning = !(
        (adc0 > LaserLowerLimitValue && adc0 < LaserUpperLimitValue) &&
        (adc1 > LaserLowerLimitValue && adc1 < LaserUpperLimitValue)
        ) | zero | warnLimit | warnDelta;
      // logNextAdcWarning makes sure only the first update of a warning episode is logged. It is re-armed once
      // a clean reading arrives.
      if (warning && logNextAdcWarning)
      {
        logger.Error("adc0: " + adc0.ToString() + " adc1: " + adc1.ToString() + 
          " ADCLIMIT: " + 1048425.ToString() + "  adcmin.ADC0: " + adcmin.ADC0.ToString() + 
          " this.adcmin.ADC1: " + adcmin.ADC1.ToString() + 
          " Math.Max(adc0, adc1): " + Math.Max(adc0, adc1).ToString() + 
          " Math.Abs(adc0 - adc1): " + Math.Abs(adc0 - adc1).ToString());
        logNextAdcWarning = false;
      }
      if(!warning && !logNextAdcWarning)
      {
        logNextAdcWarning = true;
      }
      adcStatus.State = warning ? ComponentState.Faulted : ComponentState.Running;


      // Pressure is refreshed only from here, so its label changes only while the deflection
      // stream is delivering.
      UpdatePressure();
    }

    /// <summary>
    /// Does nothing without a history or values. A NaN latest value keeps the previous text, and
    /// other values are shown in mBar with no decimals.
    /// </summary>
    private void UpdatePressure()
    {
      var pressureHistory = pressureController.PressureHistory;
      if (pressureHistory == null || !pressureHistory.HasValues)
        return;

      // For now only display the latest value
      var bar = pressureHistory.GetLatestValue();
      if (!double.IsNaN(bar))
        pressureStatus.Text = "Pressure: " + bar.ToString("F0") + " mBar";
    }

  }
}
