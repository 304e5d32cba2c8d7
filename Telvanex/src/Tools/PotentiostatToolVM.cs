/*
 * Drives a PalmSens potentiostat: the constructor connects to the first discovered device that
 * accepts the setup, turns the cell on, and restores solution and cell state from the settings XML
 * that WriteXml saves after each change. Device reads and writes go through RunOnComm, which runs
 * them on the communication thread captured at connect time. Comm_ReceiveStatus publishes each
 * status report, steps the current range on under- or overload, and makes the first measured
 * potential the reference setpoint that relative shifts, timed corrections and resets start from.
 * The oscilloscope methods push samples into the shared OscilloscopeModel under its lock and
 * rescale curves and rulers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using PalmSens;
using PalmSens.Comm;
using PalmSens.Devices;
using PalmSens.Windows.Devices;
using log4net;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.ProjectViewer;
using Telvanex.Controls.Dialogs;

namespace Telvanex.Tools
{
    public class PotentiostatToolVM : INotifyPropertyChanged, IDisposable
    {
        #region Data Members

        /// <summary>
        /// Settings document shared with the caller; PrintingSolution and Cell write into it
        /// through WriteXml, which also saves the whole document to globalSettingsPath.
        /// </summary>
        private XmlDocument GlobalSettingsDocument;
        private readonly string globalSettingsPath;
        /// <summary>
        /// Element names under rootTag in the settings XML: potentiostatTag names the section, and
        /// the next two name its children holding the solution description and the cell state text
        /// "true" or "false".
        /// </summary>
        private readonly string potentiostatTag = "potentiostatTag";
        private readonly string printSolutionTag = "printSolutionTag";
        private readonly string potentiostatCellOnTag = "potentiostatCellOn";
        /// <summary>
        /// While comm is null, RunOnComm throws InvalidOperationException, so the Cell,
        /// CurrentRange and Potential accessors fail without a connected device.
        /// </summary>
        private CommManager comm;
        private OscilloscopeModel potentialOscilloscopeModel;
        /// <summary>
        /// Devices found at construction; only the entry that connected is reached through comm,
        /// and Dispose closes the first entry.
        /// </summary>
        private Device[] devices;

        private readonly ILog Logger;

        private string allowedValues;
        private string recommendedValues;
        private List<OscillationInfo> oscInfo;

        /// <summary>
        /// Bounds in volts, checked by CheckIfPotentialIsInRecommendedRange and used for clamping
        /// in PrintingSolution; in each pair the Min value is the more negative one.
        /// </summary>
        internal readonly double RecommendedMaxCopper = -0.45;
        internal readonly double RecommendedMinCopper = -0.55;

        internal readonly double RecommendedMaxGold = -0.75;
        internal readonly double RecommendedMinGold = -0.95;

        internal readonly double AllowedMinCopperAndGold = -1;
        /// <summary>
        /// Has no initializer, so it is 0, matching the "-1 V to 0 V" text shown for Cu, Cu bright,
        /// Cu pH 0 and Au.
        /// </summary>
        internal readonly double AllowedMaxCopperAndGold;

        internal readonly double RecommendedMaxCopper_pH0 = -0.3;
        internal readonly double RecommendedMinCopper_pH0 = -0.55;

        /// <summary>
        /// For Other the recommended range equals the allowed range, so any setpoint from -1.5 V to
        /// 0.5 V passes the check without a prompt.
        /// </summary>
        internal readonly double AllowedMaxOther = 0.5;
        internal readonly double AllowedMinOther = -1.5;
        internal readonly double RecommendedMaxOther = 0.5;
        internal readonly double RecommendedMinOther = -1.5;

        public IList ComboboxItems;

        private bool isPotentialStepTextFieldEnabled = true;

        private string targetTimeSeconds;
        private string targetTimeMinutes;

        private string thresholdHigh;
        private string thresholdLow;

        private string potentialCorrectionHigh;
        private string potentialCorrectionLow;

        private bool isCheckedPrintSpeedControl;
        /// <summary>
        /// Holds float.MinValue until the first write through the Potential setter, which with a
        /// connected device happens on the first status report.
        /// </summary>
        private float potential = float.MinValue;

        /// <summary>
        /// Parsed copies of the six speed-control text fields, filled by TryParse in
        /// IsCheckedPrintSpeedControl and read by CheckIfPotentialRequiresEditing; corrections are
        /// in millivolts, thresholds and target parts in seconds and minutes.
        /// </summary>
        private int potentialCorrectionHighMv;
        private int potentialCorrectionLowMv;
        private int targetSeconds;
        private int targetMinutes;
        private int thresholdHighS;
        private int thresholdLowS;

        /// <summary>
        /// Events for listeners outside data binding; PotentialValueChanged fires on every status
        /// report, CurrentValueChanged only when the current changes, CurrentStatusChanged only
        /// when the status changes.
        /// </summary>
        public event Action<ReadingStatus> CurrentStatusChanged;
        public event Action<double, PrintingSolutions> PotentialValueChanged;
        public event Action<double> CurrentValueChanged;
        public event Action<string> VoltageTextChanged;
        public event EventHandler<double?> ReferenceSetpointChanged;
        public event EventHandler RelPotCheckRequested;

        /// <summary>Requests that the relative potential be applied to the cell.</summary>
        public void RequestRelPotCheck()
        {
            // Only raises the event; the subscriber does the work.
            RelPotCheckRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Fires when the cell is turned on / off; argument is new setting.</summary>
        public event EventHandler<bool> CellRegulationChanged;

        private double potentialForReading;
        private string voltageText;
        private ReadingStatus currentStatus;
        /// <summary>
        /// Name of the settings root element, taken from the environment model; every XPath lookup
        /// here starts from it.
        /// </summary>
        private string rootTag { get; }

        /// <summary>
        /// Set by the constructor: true once a device accepted the connection setup, false when
        /// none did.
        /// </summary>
        public bool IsPotentiostatPresent;
        /// <summary>
        /// Cleared before subscribing to ReceiveStatus so the first report after connecting sets
        /// the reference setpoint.
        /// </summary>
        private bool firstStatusReceived;
        private bool isDisposed;

        #endregion
        #region Properties

        public System.Collections.Generic.Dictionary<OscillatorZoomFactor, string> ZoomCaptions { get { return zoomCaptions; } }


        /// <summary>
        /// Read on each range update in UpdateOscillatorRanges; no change is notified, so a new
        /// zoom shows on the next AddAtCurves.
        /// </summary>
        public OscillatorZoomFactor LeftZoom { get; set; }
        public OscillatorZoomFactor RightZoom { get; set; }

        /// <summary>
        /// Static captions shared by all instances, one per zoom factor.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<OscillatorZoomFactor, string> zoomCaptions = new System.Collections.Generic.Dictionary<OscillatorZoomFactor, string>()
        {
            {OscillatorZoomFactor.Auto, "auto" },
            {OscillatorZoomFactor.X1, "x1" },
            {OscillatorZoomFactor.X2, "x2" },
            {OscillatorZoomFactor.X5, "x5" },
            {OscillatorZoomFactor.X10, "x10" },
            {OscillatorZoomFactor.X20, "x20" },
            {OscillatorZoomFactor.X50, "x50" },
        };

        /// <summary>
        /// The menu (MenuInfo) is read again only when the curves came or went, not on every batch.
        /// </summary>
        public List<OscillationInfo> OscInfo
        {
            get { return oscInfo; }
            set
            {
                // Compares counts only: null and an empty list differ (null versus 0), so the
                // constructor's first assignment notifies MenuInfo, while a new list with the same
                // number of different curves does not.
                bool curvesChanged = oscInfo?.Count != value?.Count;
                oscInfo = value;
                NotifyPropertyChanged(nameof(this.OscInfo));
                if (curvesChanged) NotifyPropertyChanged(nameof(MenuInfo));
            }
        }
        public List<OscCoordSys> LeftData
        {
            get
            {
                // !(width >= 300) is also true when ActualWidth is NaN, so an unmeasured or narrow
                // canvas gets no left rulers; otherwise only visible coordinate systems are
                // returned, as a new list.
                if (!(this.potentialOscilloscopeModel.ActualWidth >= 300) || potentialOscilloscopeModel.leftRulers == null)
                    return new List<OscCoordSys>();
                return potentialOscilloscopeModel.leftRulers.Where(x => x.IsVisible).ToList();
            }
        }
        public List<OscCoordSys> RightData
        {
            get
            {
                // Same rule as LeftData, for the right-side rulers.
                if (!(this.potentialOscilloscopeModel.ActualWidth >= 300) || potentialOscilloscopeModel.rightRulers == null)
                    return new List<OscCoordSys>();
                return potentialOscilloscopeModel.rightRulers.Where(x => x.IsVisible).ToList();
            }
        }
        public List<RulersInfo> BottomData
        {
            // Below a height of 100, or when it is NaN, an empty list is returned; otherwise the
            // model's own list is returned unfiltered, so callers see later changes to it.
            get { return (!(this.potentialOscilloscopeModel.ActualHeight >= 100) || potentialOscilloscopeModel.bottomRulers == null) ? new List<RulersInfo>() : potentialOscilloscopeModel.bottomRulers; }
        }
        public List<OscillationInfo> MenuInfo
        {
            get
            {
                // Never returns null, so bindings get an empty menu before any curves arrive.
                return OscInfo == null ? new List<OscillationInfo>() : OscInfo;
            }
        }

        public List<OscTextualSummary> DynOscTextInfo
        {
            get { return potentialOscilloscopeModel.dynOscTextInfo; }
            // Stores into the model and notifies; updateDynOscTextInfo calls this when
            // UpdateOscillatorText hands it new summaries.
            private set { potentialOscilloscopeModel.dynOscTextInfo = value; NotifyPropertyChanged(nameof(this.DynOscTextInfo)); }
        }

        public string AllowedValues
        {
            get
            {
                return allowedValues;
            }
            set
            {
                allowedValues = value;
                NotifyPropertyChanged(nameof(this.AllowedValues));
            }
        }

        public string RecommendedValues
        {
            get
            {
                return recommendedValues;
            }
            set
            {
                recommendedValues = value;
                NotifyPropertyChanged(nameof(this.RecommendedValues));
            }
        }

        public bool IsPotentialStepTextFieldEnabled
        {
            get
            {
                return isPotentialStepTextFieldEnabled;
            }
            set
            {
                isPotentialStepTextFieldEnabled = value;
                NotifyPropertyChanged(nameof(IsPotentialStepTextFieldEnabled));
            }
        }

        /// <summary>
        /// Raw text from the speed-control inputs; it is parsed only when speed control is switched
        /// on, so edits made while it is on do not reach the parsed fields.
        /// </summary>
        public string TargetTimeSeconds
        {
            get
            {
                return targetTimeSeconds;
            }
            set
            {
                targetTimeSeconds = value;
                NotifyPropertyChanged(nameof(this.TargetTimeSeconds));
            }
        }

        public string TargetTimeMinutes
        {
            get
            {
                return targetTimeMinutes;
            }
            set
            {
                targetTimeMinutes = value;
                NotifyPropertyChanged(nameof(this.TargetTimeMinutes));
            }
        }

        public string ThresholdHigh
        {
            get
            {
                return thresholdHigh;
            }
            set
            {
                thresholdHigh = value;
                NotifyPropertyChanged(nameof(this.ThresholdHigh));
            }
        }

        public string ThresholdLow
        {
            get
            {
                return thresholdLow;
            }
            set
            {
                thresholdLow = value;
                NotifyPropertyChanged(nameof(this.ThresholdLow));
            }
        }

        public string PotentialCorrectionHigh
        {
            get
            {
                return potentialCorrectionHigh;
            }
            set
            {
                potentialCorrectionHigh = value;
                NotifyPropertyChanged(nameof(this.PotentialCorrectionHigh));
            }
        }

        public string PotentialCorrectionLow
        {
            get
            {
                return potentialCorrectionLow;
            }
            set
            {
                potentialCorrectionLow = value;
                NotifyPropertyChanged(nameof(this.PotentialCorrectionLow));
            }
        }

        public bool IsCheckedPrintSpeedControl
        {
            get
            {
                return isCheckedPrintSpeedControl;
            }
            set
            {
                // Switching on needs cell regulation on, six parseable integers and valid ranges;
                // any failure logs, shows a message and returns without changing the flag or
                // notifying. Switching off always succeeds.
                if (value == true)
                {
                    // Reads the cell state from the device through RunOnComm.
                    if (this.Cell == false)
                    {
                        Logger.Warn("The cell regulation is turned off, therefore we will not apply print speed control!");
                        // Dispatcher.Invoke runs the message box synchronously on the
                        // application's UI thread and blocks this setter until it is closed.
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            return CustomMessageBox.Show("Information", "The cell regulation is turned off, therefore we will not apply print speed control!", MessageBoxButton.OK, CustomMessageBoxImage.Information, "");
                        });
                        return;
                    }

                    // TryParse writes straight into the correction, threshold and target fields.
                    // The fields change even when a range check below rejects the input, and a failed parse
                    // stores 0. && stops at the first failed parse, so the fields after it keep
                    // their old values.
                    if (Int32.TryParse(this.PotentialCorrectionHigh, out this.potentialCorrectionHighMv) && Int32.TryParse(this.PotentialCorrectionLow, out this.potentialCorrectionLowMv)
                        && Int32.TryParse(this.ThresholdHigh, out this.thresholdHighS) && Int32.TryParse(this.ThresholdLow, out this.thresholdLowS)
                        && Int32.TryParse(this.TargetTimeSeconds, out this.targetSeconds) && Int32.TryParse(this.TargetTimeMinutes, out this.targetMinutes))
                    {
                        // Both thresholds must lie in 1..150 seconds; 0 is rejected.
                        if (this.thresholdLowS > 150 || this.thresholdLowS <= 0)
                        {
                            Logger.Warn("The input value for Low Threshold is not valid, Print Speed Control will not be applied!");
                            App.Current.Dispatcher.Invoke(() =>
                            {
                                return CustomMessageBox.Show("Information", "The input value for Threshold Low is not valid, Print Speed Control will not be applied!", MessageBoxButton.OK, CustomMessageBoxImage.Information, "");
                            });
                            return;
                        }
                        if (this.thresholdHighS > 150 || this.thresholdHighS <= 0)
                        {
                            Logger.Warn("The input value for High Threshold is not valid, Print Speed Control will not be applied!");
                            App.Current.Dispatcher.Invoke(() =>
                            {
                                return CustomMessageBox.Show("Information", "The input value for Threshold High is not valid, Print Speed Control will not be applied!", MessageBoxButton.OK, CustomMessageBoxImage.Information, "");
                            });
                            return;
                        }
                        // Minutes up to 60 and seconds below 60, not both zero. Example: 0 min 45
                        // s passes, 61 min fails, 0 min 0 s fails.
                        if (this.targetMinutes > 60 || this.targetSeconds >= 60 || (this.targetMinutes + this.targetSeconds) == 0)
                        {
                            Logger.Warn("The input value for Target time is not valid, Print Speed Control will not be applied!");
                            App.Current.Dispatcher.Invoke(() =>
                            {
                                return CustomMessageBox.Show("Information", "The input value for Target time is not valid, Print Speed Control will not be applied!", MessageBoxButton.OK, CustomMessageBoxImage.Information, "");
                            });
                            return;
                        }

                        //print speed control is turned ON
                        this.isCheckedPrintSpeedControl = value;
                        NotifyPropertyChanged(nameof(this.IsCheckedPrintSpeedControl));
                        return;
                    }
                    Logger.Warn("The input fields are not filled with valid values, therefore we will not apply print speed control!");
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        return CustomMessageBox.Show("Information", "The input fields are not filled with valid values, therefore we will not apply print speed control!", MessageBoxButton.OK, CustomMessageBoxImage.Information, "");
                    });
                    return;
                }
                else
                {
                    //print speed control is turned OFF
                    this.isCheckedPrintSpeedControl = value;
                    NotifyPropertyChanged(nameof(this.IsCheckedPrintSpeedControl));
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing until a reference setpoint exists. Because SetPotentialFull also moves the
        /// reference, every call outside the window shifts it by the correction again, so repeated
        /// calls accumulate; inside the window nothing is sent.
        /// </summary>
        public void CheckIfPotentialRequiresEditing(TimeSpan ts)
        {
            if (ReferenceSetpoint.HasValue)
            {
                // The target is targetMinutes*60+targetSeconds seconds. Past target+thresholdHighS
                // the potential moves by potentialCorrectionHighMv mV, and before
                // target−thresholdLowS it moves by potentialCorrectionLowMv mV. For example,
                // targetMinutes=2, targetSeconds=30, thresholdHighS=10, thresholdLowS=20 gives a
                // target of 150 s: at 160 s or later the high correction applies, below 130 s the
                // low correction applies, and in between nothing changes.
                if (ts.TotalSeconds >= this.targetMinutes * 60 + this.targetSeconds + this.thresholdHighS)
                {
                    // Example: reference -0.50 V and potentialCorrectionHighMv = -20 sends -0.52 V
                    // and makes -0.52 V the new reference.
                    SetPotentialFull(ReferenceSetpoint.GetValueOrDefault() + this.potentialCorrectionHighMv / 1000.0f);
                }
                else if (ts.TotalSeconds < this.targetMinutes * 60 + this.targetSeconds - this.thresholdLowS)
                {
                    // Both corrections are in millivolts. For example, potentialCorrectionLowMv=15
                    // adds 0.015 V to the reference.
                    SetPotentialFull(ReferenceSetpoint.GetValueOrDefault() + this.potentialCorrectionLowMv / 1000.0f);
                }
            }
        }

        /// <summary>
        /// 50 µV: SetDeltaPotential skips a write whose target differs from the last written
        /// potential by less than this.
        /// </summary>
        private const float PotentialEqualityToleranceVolt = 0.00005f;

        public string CurrentRange
        {
            get
            {
                // Rewrites the "uA" forms to "μA" so the returned text matches the cases in the
                // setter and in the auto-ranging switch of CurrentStatus.
                string strRange = this.RunOnComm(() => comm.CurrentRange).ToString();
                if (strRange == "100 uA") return "100 μA";
                if (strRange == "10 uA") return "10 μA";
                if (strRange == "1 uA") return "1 μA";
                return strRange;
            }
            set
            {
                // Text matching no case leaves newRange null: the device keeps its range, but a
                // change is still notified.
                CurrentRange newRange = null;

                switch (value)
                {
                    case "10 mA": newRange = new CurrentRange(CurrentRanges.cr10mA); break;
                    case "1 mA": newRange = new CurrentRange(CurrentRanges.cr1mA); break;
                    case "100 μA":
                        newRange = new CurrentRange(CurrentRanges.cr100uA); break;
                    case "10 μA":
                        newRange = new CurrentRange(CurrentRanges.cr10uA); break;
                    case "1 μA":
                        newRange = new CurrentRange(CurrentRanges.cr1uA); break;
                    case "100 nA": newRange = new CurrentRange(CurrentRanges.cr100nA); break;
                    case "10 nA": newRange = new CurrentRange(CurrentRanges.cr10nA); break;
                    case "1 nA": newRange = new CurrentRange(CurrentRanges.cr1nA); break;
                    default: break;
                };

                if (newRange != null)
                {
                    this.RunOnComm(() => this.comm.CurrentRange = newRange);
                }

                NotifyPropertyChanged(nameof(this.CurrentRange));
            }
        }

        public double PotentialForReading
        {
            get
            {
                // Rounded to 3 decimals for display and for the first-report reference; the
                // unrounded reading stays in the field and drives the clamping in
                // PrintingSolution.
                return Math.Round(this.potentialForReading, 3);
            }
            set
            {
                this.potentialForReading = value;
                // Fires on every assignment, even with an unchanged value, and passes the current
                // solution along.
                this.PotentialValueChanged?.Invoke(Math.Round(value, 3), this.PrintingSolution);
                NotifyPropertyChanged(nameof(this.PotentialForReading));
            }
        }

        public string VoltageText
        {
            get { return this.voltageText; }
            set
            {
                this.voltageText = value;
                this.VoltageTextChanged?.Invoke(value);
                NotifyPropertyChanged(nameof(this.VoltageText));
            }
        }

        /// <summary>
        /// The description text is what WriteXml stores through EnumHelper.GetDescription and what
        /// the constructor reads back, so a changed description no longer matches files already
        /// saved.
        /// </summary>
        public enum PrintingSolutions
        {
            [EnumDescription("Cu")]
            Cu,

            [EnumDescription("Cu bright")]
            Cu_Bright,

            [EnumDescription("Au")]
            Au,

            [EnumDescription("Cu (pH = 0)")]
            Cu_pH0,
            [EnumDescription("Other")]
            Other
        }

        private PrintingSolutions printingSolution;
        public PrintingSolutions PrintingSolution
        {
            get
            {
                return printingSolution;
            }
            set
            {
                // Sets the range texts, pulls the last measured potential into the allowed range
                // by writing a new setpoint, then saves the settings. Example with Au: a reading
                // of -1.2 V sends -1 V, a reading of 0.3 V sends 0 V. Other only changes the
                // texts, with no clamping.
                Logger.Debug("We try to set the print solution !");
                this.printingSolution = value;
                if (value == PrintingSolutions.Cu || value == PrintingSolutions.Cu_Bright)
                {
                    // (char)0x200B appends a zero-width space, which does not show in the text.
                    RecommendedValues = "-0.55 V to -0.45 V" + (char)0x200B;
                    AllowedValues = "-1 V to 0 V";
                    if (this.potentialForReading < this.AllowedMinCopperAndGold)
                    {
                        // SetPotentialIfSet moves the reference too only when one already exists.
                        SetPotentialIfSet((float)AllowedMinCopperAndGold);
                    }
                    else if (this.potentialForReading > this.AllowedMaxCopperAndGold)
                    {
                        SetPotentialIfSet((float)AllowedMaxCopperAndGold);
                    }
                }
                else if (value == PrintingSolutions.Cu_pH0)
                {
                    RecommendedValues = "-0.55 V to -0.3 V" + (char)0x200B;
                    AllowedValues = "-1 V to 0 V";

                    if (this.potentialForReading < this.AllowedMinCopperAndGold)
                    {
                        SetPotentialIfSet((float)AllowedMinCopperAndGold);
                    }
                    else if (this.potentialForReading > this.AllowedMaxCopperAndGold)
                    {
                        SetPotentialIfSet((float)AllowedMaxCopperAndGold);
                    }
                }
                else if (value == PrintingSolutions.Au)
                {
                    RecommendedValues = "-0.95 V to -0.75 V" + (char)0x200B;
                    AllowedValues = "-1 V to 0 V";

                    if (this.potentialForReading < this.AllowedMinCopperAndGold)
                    {
                        SetPotentialIfSet((float)AllowedMinCopperAndGold);
                    }
                    else if (this.potentialForReading > this.AllowedMaxCopperAndGold)
                    {
                        SetPotentialIfSet((float)AllowedMaxCopperAndGold);
                    }
                }
                else //Other
                {
                    AllowedValues = "-1.5 V to 0.5 V";
                    RecommendedValues = "-1.5 V to 0.5 V";
                }

                Logger.Debug("We did set the print solution !");
                NotifyPropertyChanged(nameof(PrintingSolution));
                // Persists the new solution, together with the cell state read from the device, to
                // the settings file.
                WriteXml(this.GlobalSettingsDocument);


            }
        }

        /// <summary>
        /// Writes the device setpoint and makes it the reference that relative shifts and timed
        /// corrections start from.
        /// </summary>
        private void SetPotentialFull(float potential)
        {
            this.Potential = potential;
            this.ReferenceSetpoint = potential;
        }

        /// <summary>
        /// Writes the device setpoint but leaves ReferenceSetpoint null when no reference exists
        /// yet.
        /// </summary>
        private void SetPotentialIfSet(float potential)
        {
            this.Potential = potential;

            if (ReferenceSetpoint.HasValue)
            {
                this.ReferenceSetpoint = potential;
            }
        }

        public ReadingStatus CurrentStatus
        {
            get { return this.currentStatus; }
            set
            {
                // The event fires only on a change, but the auto-ranging below runs on every
                // assignment that is not OK, so repeated Underload reports step down one decade
                // per report until 1 nA, and repeated Overload reports step up until 10 mA.
                if (this.currentStatus != value)
                {
                    this.currentStatus = value;
                    this.CurrentStatusChanged?.Invoke(value);
                }

                if (this.currentStatus != ReadingStatus.OK)
                {
                    if (this.currentStatus == ReadingStatus.Underload)
                    {
                        // Example: Underload on "10 μA" switches to "1 μA"; at "1 nA" no case
                        // matches and the range stays.
                        switch (CurrentRange)
                        {
                            case "10 mA": CurrentRange = "1 mA"; break;
                            case "1 mA": CurrentRange = "100 μA"; break;
                            case "100 μA": CurrentRange = "10 μA"; break;
                            case "10 μA": CurrentRange = "1 μA"; break;
                            case "1 μA": CurrentRange = "100 nA"; break;
                            case "100 nA": CurrentRange = "10 nA"; break;
                            case "10 nA": CurrentRange = "1 nA"; break;
                            default: break;
                        };
                    }
                    else if (this.currentStatus == ReadingStatus.Overload)
                    {
                        // Example: Overload on "100 nA" switches to "1 μA"; at "10 mA" no case
                        // matches and the range stays.
                        switch (CurrentRange)
                        {
                            case "1 mA": CurrentRange = "10 mA"; break;
                            case "100 μA": CurrentRange = "1 mA"; break;
                            case "10 μA": CurrentRange = "100 μA"; break;
                            case "1 μA": CurrentRange = "10 μA"; break;
                            case "100 nA": CurrentRange = "1 μA"; break;
                            case "10 nA": CurrentRange = "100 nA"; break;
                            case "1 nA": CurrentRange = "10 nA"; break;
                            default: break;
                        };
                    }
                }
                NotifyPropertyChanged(nameof(CurrentStatus));
            }
        }

        public bool Cell
        {
            // Read from the device on every access, not cached.
            get { return this.RunOnComm(() => comm.CellOn); }
            set
            {
                // Turning regulation off first switches print speed control off through its
                // setter; turning it on does not switch it back on.
                if (value == false)
                {
                    this.IsCheckedPrintSpeedControl = false;
                }

                this.RunOnComm(() => this.comm.CellOn = value);
                NotifyPropertyChanged(nameof(this.Cell));
                // Device first, then notification, then the save, which reads the cell state back
                // from the device, then the event.
                this.WriteXml(this.GlobalSettingsDocument);
                CellRegulationChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Runs a device command on the communication thread. A caller already on that thread, as
        /// recorded in commThreadId, runs it directly instead of queuing it and blocking on itself.
        /// Other callers block until it finishes; an AggregateException is unwrapped and its inner
        /// exception rethrown with its original stack trace.
        /// </summary>
        private void RunOnComm(Action deviceCommand)
        {
            var client = comm?.ClientConnection;

            if (client == null)
            {
                // Thrown before anything is queued; CheckIfPotentiostatIsConnected turns it into
                // false.
                throw new InvalidOperationException("The potentiostat is not connected.");
            }

            if (System.Environment.CurrentManagedThreadId == this.commThreadId)
            {
                deviceCommand.Invoke();
                return;
            }

            try
            {
                client.Run(deviceCommand).Wait();
            }
            catch (AggregateException ex) when (ex.InnerException != null)
            {
                // Keep original behavior by propagating the originating exception.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>
        /// Same as RunOnComm(Action) but returns the command's result; the Task is created
        /// unstarted and handed to client.Run, and task.Result is read only after Wait has rethrown
        /// any failure.
        /// </summary>
        private T RunOnComm<T>(Func<T> deviceCommand)
        {
            var client = comm?.ClientConnection;

            if (client == null)
            {
                throw new InvalidOperationException("The potentiostat is not connected.");
            }

            if (System.Environment.CurrentManagedThreadId == this.commThreadId)
            {
                return deviceCommand.Invoke();
            }

            var task = client.Run(new Task<T>(deviceCommand));

            try
            {
                task.Wait();
            }
            catch (AggregateException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }

            return task.Result;
        }

        /// <summary>
        /// -1 until the constructor records the communication thread; no managed thread id is
        /// negative, so until then every call is queued. volatile because it is written on that
        /// thread and read on others.
        /// </summary>
        private volatile int commThreadId = -1;

        public float Potential
        {
            get { return this.potential; }
            set
            {
                // The device is written first; if RunOnComm throws, the field and bindings keep
                // the old value. There is no equality check, so every assignment reaches the
                // device.
                this.RunOnComm(() => comm.Potential = value);
                this.potential = value;
                NotifyPropertyChanged(nameof(this.Potential));
            }
        }

        public string setPotential
        {
            set
            {
                Logger.Debug("We try to set the potential setpoint & turn cell regulation on!");
                // Invariant culture means a dot decimal separator; text that does not parse throws
                // FormatException before anything changes.
                float parsedValue = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);

                // Other is always applied; for the other solutions an out-of-range value needs Yes
                // in the warning dialog, and on No the old setpoint stays.
                if (this.printingSolution == PrintingSolutions.Other)
                {
                    SetPotentialFull(parsedValue);
                }
                else if (CheckIfPotentialIsInRecommendedRange(parsedValue))
                {
                    SetPotentialFull(parsedValue);
                }
                else if (CustomMessageBox.Show("Warning", $"{VoltageText} V is outside the recommended range, do you wish to proceed?", MessageBoxButton.YesNo, CustomMessageBoxImage.Warning, "") == MessageBoxResult.Yes)
                {
                    SetPotentialFull(parsedValue);
                }

                // Runs whether or not the setpoint was applied, so declining the warning still
                // turns regulation on.
                Cell = true; // if Potential is changed, then it is assumed that the cell needs to be turned on
                Logger.Debug("The potential setpoint is set");
            }
        }

        /// <summary>
        /// Null until the first status report or another SetPotentialFull; the constructor sets it
        /// to 0 when no device is found at all, and it stays null when devices were found but none
        /// connected.
        /// </summary>
        public float? ReferenceSetpoint
        {
            get
            {
                return referenceSetpoint;
            }
            set
            {
                referenceSetpoint = value;
                NotifyPropertyChanged(nameof(this.ReferenceSetpoint));
                ReferenceSetpointChanged?.Invoke(this, value);
            }
        }
        private float? referenceSetpoint;

        /// <summary>
        /// Shift applied by SetDeltaPotential, in whole millivolts; ResetDeltaPotential sets it
        /// back to 0.
        /// </summary>
        private int setpointDelta;
        public int SetpointDelta
        {
            get
            {
                return this.setpointDelta;
            }
            set
            {
                this.setpointDelta = value;
                NotifyPropertyChanged(nameof(this.SetpointDelta));
            }
        }

        private double current;
        public double Current
        {
            get
            {
                return Math.Round(this.current, 3);
            }
            set
            {
                // Compares the raw value, so a change smaller than the rounding still notifies.
                if (this.current != value)
                {
                    this.current = value;
                    this.CurrentValueChanged?.Invoke(Math.Round(value, 3));
                    NotifyPropertyChanged(nameof(this.Current));
                }
            }
        }

        /// <summary>
        /// Starts collapsed; the constructor collapses it again for non-Development flavors.
        /// </summary>
        private Visibility speedControlVisib = Visibility.Collapsed;
        public Visibility SpeedControlVisib
        {
            get { return speedControlVisib; }
            set { speedControlVisib = value; NotifyPropertyChanged(nameof(this.SpeedControlVisib)); }
        }

        #endregion
        #region Constructor

        public PotentiostatToolVM(XmlDocument globalSettingsDocument, string globalSettingsPath, OscilloscopeModel potentialOscilloscopeModel, EnvironmentModel environmentModel)
        {
            this.globalSettingsPath = globalSettingsPath;
            this.ComboboxItems = EnumHelper.ToList(typeof(PrintingSolutions));

            if (environmentModel.Flavor != SoftwareFlavor.Development)
            {
                ComboboxItems.RemoveAt(3); //if not Development, remove 'Cu pH=0' option
                SpeedControlVisib = Visibility.Collapsed; //remove speed control for scientists
            }

            Logger = LogFactory.GetLogger(typeof(PotentiostatToolVM)); //starts logging PotentiostatToolVM
            rootTag = environmentModel.SettingsRootTag;

            //create a forced list of available devices
            var forcedDevices = new List<PalmSens.Devices.DeviceList.DiscoverDevicesFunc>();
            forcedDevices.Add(FTDIDevice.DiscoverDevices);

            this.GlobalSettingsDocument = globalSettingsDocument;

            Logger.Debug("Get available devices");
            string error;
            this.devices = new DeviceList(forcedDevices).GetAvailableDevices(out error, false, false);
            // comm is always null here, so the branch depends only on whether devices were found.
            // Each device is tried in turn: the first that opens and accepts the setup stays
            // connected and the loop breaks; a failure unsubscribes, disposes and closes that
            // device before the next is tried.
            if (comm == null && this.devices.Length != 0)
            {
                for (int i = 0; i < this.devices.Length; i++)
                {
                    try
                    {
                        this.devices[i].Open();
                        // Callback at each measurement point every 1000ms
                        this.comm = new CommManager(this.devices[i], 1000);
                        // Runs a lambda on the communication thread to record its id, so later
                        // RunOnComm calls from that thread run inline.
                        this.comm.ClientConnection.Run(() => this.commThreadId = System.Environment.CurrentManagedThreadId).Wait();
                        // Reset before subscribing so the first report received becomes the
                        // reference.
                        this.firstStatusReceived = false;
                        this.comm.ReceiveStatus += this.Comm_ReceiveStatus;
                        //turn cell on!
                        this.RunOnComm(() => this.comm.CellOn = true);
                        //set current range to 100uA
                        this.RunOnComm(() => this.comm.CurrentRange = new CurrentRange(CurrentRanges.cr100uA));
                        IsPotentiostatPresent = true;
                    }
                    catch (Exception e)
                    {
                        if (this.comm != null)
                        {
                            this.comm.ReceiveStatus -= this.Comm_ReceiveStatus;
                            this.comm.Dispose();
                            this.comm = null;
                        }
                        this.devices[i].Close();
                        IsPotentiostatPresent = false;

                        Logger.Error($"Capa failed to connect to the potentiostat ! Exception text: " + e.Message);

                        // Connection failed!
                        continue;
                    }

                    break; // Only on success.
                }

            }
            else
            {
                // With no device found the reference is 0, so RelPotBase returns 0 instead of
                // falling back to Potential.
                IsPotentiostatPresent = false;
                this.ReferenceSetpoint = 0;
                Logger.Warn("Capa did not detect an available potentiostat !");
            }
            Logger.Debug("Read the info present in the settings.xml file");
            //open xml file and get potentiostat section
            var potNode = globalSettingsDocument.SelectSingleNode(this.rootTag + '/' + potentiostatTag);

            // No saved section means Cu; the cell keeps the on state set while connecting.
            if (potNode == null)
            {
                printingSolution = PrintingSolutions.Cu;
            }
            else
            {
                // Defaults for missing child elements; each child element then overwrites or adds
                // its own name, so unknown children are ignored and for duplicates the last one
                // wins.
                Dictionary<string, string> TagTable = new Dictionary<string, string> {
                    { this.printSolutionTag, EnumHelper.GetDescription(PrintingSolutions.Cu)},
                    { this.potentiostatCellOnTag, "true"} };
                foreach (XmlNode node in potNode.ChildNodes)
                {
                    TagTable[node.Name] = node.InnerText;
                }

                // Assigned to the field, not the property, so the range texts, clamping and
                // settings write of the PrintingSolution setter do not run here.
                printingSolution = EnumHelper.GetValueFromDescription<PrintingSolutions>(TagTable[printSolutionTag]);
                // Prevent issues when using Cu pH=0 not in scientist mode !
                if (printingSolution == PrintingSolutions.Cu_pH0 && environmentModel.Flavor != SoftwareFlavor.Development)
                {
                    printingSolution = PrintingSolutions.Cu;
                }
                // Only the exact text "false" turns the cell off; any other value leaves it on.
                if (this.IsPotentiostatPresent && TagTable[potentiostatCellOnTag] == "false")
                {
                    //check if potentiostat is connected before trying to turn cell ON/OFF
                    this.RunOnComm(() => this.comm.CellOn = false);
                }
            }

            // Writes the section back, creating it if it was missing and recording the actual
            // device cell state.
            WriteXml(globalSettingsDocument);
            // Starts with an empty curve list, which also notifies MenuInfo once.
            this.OscInfo = new List<OscillationInfo>();
            this.potentialOscilloscopeModel = potentialOscilloscopeModel;
        }
        #endregion
        #region Methods

        /// <summary>
        /// Replaces the whole content of the potentiostat section with two elements, solution
        /// description and cell state, then saves the entire document to globalSettingsPath with
        /// indentation. The document must already contain the rootTag element. Cell state is read
        /// live from the device, and written as "false" when comm is null.
        /// </summary>
        public void WriteXml(XmlDocument globalSettingsDocument)
        {
            //gets root node
            var rootNode = globalSettingsDocument.SelectSingleNode(this.rootTag);

            //read the potentiostat node
            var potNode = rootNode.SelectSingleNode(this.potentiostatTag);

            //if there is no potentiotat node, then it creates and appends it
            if (potNode == null)
            {
                potNode = globalSettingsDocument.CreateElement(this.potentiostatTag);
                rootNode.AppendChild(potNode);
            }

            //creates a string builder with initial capacity 2048 and a xml writer
            var builder = new StringBuilder(2048);
            // ConformanceLevel.Fragment allows two sibling elements with no enclosing root.
            using (var writer = XmlWriter.Create(builder,
                new XmlWriterSettings() { ConformanceLevel = ConformanceLevel.Fragment }
                ))
            {
                //write printSolutionTag(string) printingSolution (string)
                writer.WriteElementString(this.printSolutionTag, EnumHelper.GetDescription(this.printingSolution));
                if (this.comm != null && this.RunOnComm(() => this.comm.CellOn) == true)
                {
                    //writes  potentiostat = true
                    writer.WriteElementString(this.potentiostatCellOnTag, "true");
                }
                else
                {
                    //writes potentiostat = false
                    writer.WriteElementString(this.potentiostatCellOnTag, "false");
                }
            }
            // Assigning InnerXml drops any other children previously under the section.
            potNode.InnerXml = builder.ToString();

            //gets an xml writer  
            using (var writer = XmlWriter.Create(this.globalSettingsPath, new XmlWriterSettings() { Indent = true }))
            {
                //writes to file 
                globalSettingsDocument.WriteTo(writer);
            }
        }

        /// <summary>
        /// Tests if connection with the potentiostat can be established.
        /// </summary>
        public bool CheckIfPotentiostatIsConnected()
        {
            // A TimeoutException, matched by exact type only, still counts as connected; any other
            // failure, including the InvalidOperationException RunOnComm throws when comm is null,
            // gives false.
            try
            {
                this.RunOnComm(() => comm.Potential);
                return true;
            }
            catch (Exception e)
            {
                if (e.GetType() == typeof(TimeoutException))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// This method was added to check if PotentialToBeSet is in the accepted range --> if it is there is no need to further confirm with the user!
        /// </summary>
        /// <param name="Potential">number that is wished to be applied to the cell</param>
        /// <returns></returns>
        private bool CheckIfPotentialIsInRecommendedRange(double Potential)
        {
            // Bounds are inclusive on both ends. Example for Cu: -0.5 V passes, -0.4 V and -0.6 V
            // fail.
            if (this.printingSolution == PrintingSolutions.Cu || this.printingSolution == PrintingSolutions.Cu_Bright)
            {
                if (Potential >= this.RecommendedMinCopper && Potential <= this.RecommendedMaxCopper)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (this.printingSolution == PrintingSolutions.Cu_pH0)
            {
                if (Potential >= this.RecommendedMinCopper_pH0 && Potential <= this.RecommendedMaxCopper_pH0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (this.printingSolution == PrintingSolutions.Au)
            {
                if (Potential >= this.RecommendedMinGold && Potential <= this.RecommendedMaxGold)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (this.printingSolution == PrintingSolutions.Other)
            {
                return Potential >= this.RecommendedMinOther
                    && Potential <= this.RecommendedMaxOther;
            }

            // Reached only for a value outside the five named solutions, which then counts as out
            // of range.
            return false;
        }

        /// <summary>
        /// Adds Potential from selected point of interest + intensified visual feedback (or not) at specific voltage steps
        /// </summary>
        /// <param name="relPot">Shift that needs to be applied to the current potential (read by the potentiostat)</param>
        /// <param name="height">Z height of the loaded pattern - used for debugging</param>
        public void SetDeltaPotential(Potential relPot, double height)
        {
            // Shifts the device setpoint by relPot from RelPotBase without changing the reference.
            // Example with Cu and reference -0.50 V: relPot 0.02 V gives -0.48 V, in range, so
            // Potential becomes -0.48 and SetpointDelta 20; relPot 0.08 V gives -0.42 V, out of
            // range, and nothing changes; relPot 0.0005 V is inside the deadband, so the target is
            // the reference itself and SetpointDelta returns to 0.
            var relPotVolt = relPot.ToVolt();

            float target = this.GetRelPotTarget(relPotVolt, out bool isShifted);
            // Zeroing here makes SetpointDelta report 0 for a shift inside the deadband.
            if (!isShifted) { relPotVolt = 0; }

            // Only shifted targets are range-checked; an unshifted target is the base itself and
            // is always written.
            if (isShifted && !this.IsRelPotTargetApplied(target))
            {
                // Out of range, abort now.
                return;
            }

            // Abort silently in case values are identical.
            if (Math.Abs(target - this.potential) < PotentialEqualityToleranceVolt) { return; }

            Logger.Debug($"Setting potential to {target} V at Z height {height} (relpot {relPot})");

            // Only Potential moves; ReferenceSetpoint stays, so later shifts are measured from the
            // same base rather than stacking.
            this.Potential = target;

            // Stored in millivolts, rounded: 0.02 V becomes 20.
            this.SetpointDelta = (int)Math.Round(relPotVolt * 1000);
        }

        /// <summary>
        /// Base for relative shifts: the reference when one exists, else the last written
        /// potential.
        /// </summary>
        internal float RelPotBase => this.ReferenceSetpoint ?? this.Potential;

        /// <summary>
        /// 1 mV: smaller shifts count as no shift.
        /// </summary>
        internal const double RelPotDeadbandVolt = 0.001;

        internal float GetRelPotTarget(double relPotVolt, out bool isShifted)
        {
            // Inclusive: exactly 0.001 V counts as shifted, 0.0009 V does not.
            isShifted = Math.Abs(relPotVolt) >= RelPotDeadbandVolt;

            if (!isShifted) { return this.RelPotBase; }

            return this.RelPotBase + (float)relPotVolt;
        }

        /// <summary>
        /// Uses the same recommended range as manual setpoints, for the solution currently
        /// selected.
        /// </summary>
        internal bool IsRelPotTargetApplied(float target)
        {
            return this.CheckIfPotentialIsInRecommendedRange(target);
        }

        /// <summary>
        /// Reset Potential signal, based on last potential read before the oscillator was last turned off
        /// </summary>
        public void ResetDeltaPotential()
        {
            //restore potentiostat to original value read at moment so signal would turn back to its normal state

            this.Potential = this.ReferenceSetpoint ?? this.Potential;
            // Clears the reported shift after the setpoint returns to the reference; with no
            // reference the previous line re-sends the current setpoint unchanged.
            this.SetpointDelta = 0;
            Logger.Debug("Potential is set");
        }

        /// <summary>
        /// Handles each device status report: publishes potential, current and status, where the
        /// status may switch the current range, and on the first report after connecting makes the
        /// measured potential, rounded to 3 decimals, both setpoint and reference. Example: a
        /// reading of -0.4867 V sets -0.487 V.
        /// </summary>
        private void Comm_ReceiveStatus(object sender, StatusEventArgs e)
        {
            Status args = e.GetStatus();
            PotentialForReading = args.PotentialReading.Value;
            Current = args.CurrentReading.Value;
            CurrentStatus = args.CurrentReading.ReadingStatus;
            if (!firstStatusReceived)
            {
                firstStatusReceived = true;
                this.SetPotentialFull((float)this.PotentialForReading);
            }
        }

        #region IDisposable Pattern

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once: later calls, and calls with disposing false, do nothing. The handler is
        /// removed before comm is disposed so Comm_ReceiveStatus is no longer called, then the
        /// first discovered device is closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !this.isDisposed)
            {
                if (this.comm != null)
                {
                    this.comm.ReceiveStatus -= this.Comm_ReceiveStatus;
                    this.comm.Dispose();
                }

                if (this.devices?.Length > 0)
                {
                    this.devices[0].Close();
                }

                this.isDisposed = true;
            }
        }

        #endregion

        #endregion
        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        //Helper Methods

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // CallerMemberName fills the name when it is omitted; callers here pass nameof
            // explicitly.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
        #region Methods after Integration

        //executes PC_OscilloScopeCanvas => updates DynOscTextInfo
        private void updateDynOscTextInfo(List<OscTextualSummary> items)
        {
            // Callback handed to UpdateOscillatorText; going through DynOscTextInfo notifies
            // listeners.
            this.DynOscTextInfo = items;
        }

        /// <summary>
        /// Rescale curves and display only most recent values existing in a so called Point Stream
        /// </summary>
        public void AddAtCurves(IEnumerable<Tuple<string, double>> values)
        {
            // Under the model's lock: append samples, refresh the text summary, raise a change
            // named after this method for listeners that watch that name, then recompute ranges
            // and rulers. The lock is released even when the range update throws.
            lock (potentialOscilloscopeModel.synchObj)
            {
                potentialOscilloscopeModel.AddValuesToPointStreams(values);
                //updates dynOscInfo
                potentialOscilloscopeModel.UpdateOscillatorText(updateDynOscTextInfo, values);

                NotifyPropertyChanged(nameof(AddAtCurves));

                UpdateOscillatorRanges();
            }

            // Moves the time window forward by one sample period at both ends; with SampFreq 10
            // both bounds move by 0.1.
            potentialOscilloscopeModel.timeRange = new Interval(potentialOscilloscopeModel.timeRange.Min + 1.0 / potentialOscilloscopeModel.SampFreq, potentialOscilloscopeModel.timeRange.Max + 1.0 / potentialOscilloscopeModel.SampFreq);
            // A new list copied from the model, which notifies MenuInfo only when the curve count
            // changed.
            this.OscInfo = new List<OscillationInfo>(this.potentialOscilloscopeModel.dynOscInfo);
        }



        private void UpdateOscillatorRanges()
        {

            foreach (var coordsys in potentialOscilloscopeModel.coordSystems)
            {
                // Only streams that hold samples and belong to this coordinate system are
                // rescaled.
                foreach (var pointstream in potentialOscilloscopeModel.sources.Where(x =>
                    x.rawPoints.Any() &&
                    coordsys.Handles.Contains(x.curveHandle)))
                {
                    // Any side other than Left uses RightZoom.
                    OscillatorZoomFactor zoomForTheWorseSystem = coordsys.WhichSide == GraphSide.Left ? LeftZoom : RightZoom;

                    coordsys.PlottedXRange = potentialOscilloscopeModel.CalculateXRange(coordsys);
                    coordsys.PlottedYRange = potentialOscilloscopeModel.CalculateYRange(coordsys, zoomForTheWorseSystem);

                    // A zero or NaN Y range aborts the whole update with an exception before
                    // scaling.
                    if (coordsys.PlottedYRange.Range == 0)
                        throw new InvalidOperationException("Null range in oscillator");
                    if (double.IsNaN(coordsys.PlottedYRange.Range))
                        throw new InvalidOperationException("Invalid range in oscillator");

                    // Single requires exactly one curve entry with this handle; none or several
                    // throw.
                    Rescale(pointstream, coordsys, potentialOscilloscopeModel.dynOscInfo.Single(x => x.Handle == pointstream.curveHandle));
                }
            }
        }



        private void Rescale(PointStream pointstream, OscCoordSys coordSys, OscillationInfo oscinfo)
        {
            // Maps raw points into the plotted ranges and stores them as the points to draw.
            oscinfo.RenderingInfo.pointsToBeRendered = potentialOscilloscopeModel.Scale(pointstream.rawPoints, coordSys.PlottedXRange, coordSys.PlottedYRange);

            UpdateRulers(coordSys);
        }

        private void UpdateRulers(OscCoordSys coordsys)
        {
            // Adds the coordinate system as a ruler the first time its Name appears on that side,
            // notifying that side's data; afterwards only the existing ruler's Y range is updated.
            if (coordsys.WhichSide == GraphSide.Left)
            {
                if (!potentialOscilloscopeModel.leftRulers.Any(x => x.Name == coordsys.Name))
                {
                    potentialOscilloscopeModel.leftRulers.Add(coordsys);
                    NotifyPropertyChanged(nameof(LeftData));
                }
                else
                    potentialOscilloscopeModel.leftRulers.Single(x => x.Name == coordsys.Name).UpdateRangeY(coordsys.PlottedYRange, coordsys.scalingFactorY);
            }
            if (coordsys.WhichSide == GraphSide.Right)
            {
                if (!potentialOscilloscopeModel.rightRulers.Any(x => x.Name == coordsys.Name))
                {
                    potentialOscilloscopeModel.rightRulers.Add(coordsys);
                    NotifyPropertyChanged(nameof(RightData));
                }
                else
                    potentialOscilloscopeModel.rightRulers.Single(x => x.Name == coordsys.Name).UpdateRangeY(coordsys.PlottedYRange, coordsys.scalingFactorY);
            }

            // The bottom axis is a single shared ruler created from the first coordinate system
            // seen; every call sets its X range to [-displayedTime, 0] with scaling 1.
            if (potentialOscilloscopeModel.bottomRulers == null || !potentialOscilloscopeModel.bottomRulers.Any())
            {
                potentialOscilloscopeModel.bottomRulers = new List<RulersInfo>() { coordsys };
                NotifyPropertyChanged(nameof(BottomData));
            }
            potentialOscilloscopeModel.bottomRulers.Single().UpdateRangeX(new Interval(-potentialOscilloscopeModel.displayedTime, 0), 1);
        }

        internal void UpdateDisplayedCurves()
        {
            // Copies visibility by index, so OscInfo and the model's dynOscInfo must list curves
            // in the same order, and dynOscInfo must have at least as many entries.
            for (int i=0; i<OscInfo.Count; i++)
            {
                potentialOscilloscopeModel.dynOscInfo[i].IsVisible = OscInfo[i].IsVisible;      
            }

            foreach (var coordsys in potentialOscilloscopeModel.coordSystems)
            {
                // A coordinate system is visible when at least one visible curve belongs to it.
                // Example: two curves on the left axis, both hidden, make it invisible, and
                // LeftData drops it.
                coordsys.IsVisible = potentialOscilloscopeModel.dynOscInfo.Where(x => x.IsVisible).Any(x => coordsys.Handles.Contains(x.Handle));
                UpdateRulers(coordsys);
            }

        }
        #endregion
    }
}
