/*
 * Backs a modal dialog holding printing parameters, each a string property with its unit in its
 * name and no parsing or checks in this class. The dialog interface members fix the buttons: only
 * the "Exit" button is shown and enabled, while "Cancel" is hidden and disabled. Cancelling raises
 * CloseRequested with false.
 */
using Telvanex.Controls.Dialogs;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Telvanex.Actions.Print3D
{
    public class PrintingParametersVM : IModalContentManager, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for TipBreathingTimeOutAction, whose accessors only read and write it.
        /// </summary>
        private string tipBreathingTimeOutAction;

        /// <summary>
        /// Values are free text, so a caller has to parse them, and setting them raises no change
        /// notification.
        /// </summary>
        public string ApproachDetectionThresholdInMiliVolts { get; set; }
        public string DistanceForInitialApproachSpeedInMicrometers { get; set; }
        public string PrintRetractDistanceInMicrometers { get; set; }
        public string SafetyRetractDistanceInMicrometers { get; set; }
        public string DetectionWindowStandard { get; set; }
        public string DetectionWindowStandardIdle { get; set; }
        public string VoxelRetractHeightInMicrometers { get; set; }
        public string ThresholdStandardInMiliVolts { get; set; }
        public string ThresholdStandardIdleInMicroVolts { get; set; }
        public string ThresholdSensitiveInMicroVolts { get; set; }
        public string ThresholdSensitiveMinInMicroVolts { get; set; }
        public string ThresholdSensitiveMaxInMicroVolts { get; set; }
        public string TriggerEstimate { get; set; }
        public string MuteAfterStageMotion { get; set; }
        public String WaitTimeBeforeApproachInSeconds { get; set; }
        public string InitialRetractDistanceInMicrometers { get; set; }
        public string TimeoutDurationInMinutes { get; set; }
        public string TimeoutAction { get; set; }
        public string PressureNegative { get; set; }
        public string PressurePositive { get; set; }
        public string NegativePressureHoldTime { get; set; }
        public string PositivePressureHoldTime { get; set; }
        public string MaxPerProbeTipBreaths { get; set; }
        public string MaxPerPrintListTipBreaths { get; set; }
        public string MaxConsecutiveTipBreaths { get; set; }
        public string TipBreathingTimeOutAction
        {
            get
            {
                return tipBreathingTimeOutAction;
            }
            set
            {
                tipBreathingTimeOutAction = value;
            }
        }
        public string TipBreathingTimeoutDuration { get; set; }
        public string WaitMilliseconds { get; set; }
        public string TargetWellName { get; set; }
        public string TemperatureTargetValue { get; set; }
        public string ProbeOffsetMeasurementTargetWellName { get; set; }
        public string SCTargetPositionChamberSnapshot { get; set; }

        /// <summary>
        /// Raised with false by ModalDialogCancelled; nothing in this class raises it with true.
        /// </summary>
        public event Action<bool> CloseRequested;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a property setter can call this
        /// with no argument.
        /// </summary>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The true button reads "Exit" and is visible, enabled and not the default; the false
        /// button reads "Cancel" but is hidden and disabled.
        /// </summary>
        public string ContentForModalDialogTrue => "Exit";
        public string ContentForModalDialogFalse => "Cancel";
        public bool ShowModalDialogTrue => true;
        public bool ShowModalDialogFalse => false;
        public bool IsModalDialogFalseEnabled => false;
        public bool IsModalDialogTrueEnabled => true;
        public bool IsModalDialogTrueDefault => false;
        /// <summary>
        /// Cancelling only reports false to any subscribers of CloseRequested.
        /// </summary>
        public void ModalDialogCancelled()
        {
            CloseRequested?.Invoke(false);
        }
    }
}
