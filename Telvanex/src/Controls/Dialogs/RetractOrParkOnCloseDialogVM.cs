/*
 * Runs the dialog shown before the program exits. In it the user chooses whether to withdraw the Z
 * head, park the mirror and laser aligners, and keep cell regulation on. The constructor requires
 * a ready bot and seeds these choices from SystemSettings.AutoRetractOnExit and the potentiostat's
 * current Cell state. Park and Withdraw each disable the Exit and Cancel buttons and swap the
 * question view (AskUser) for a progress view before they move the bot. Withdraw then awaits a
 * TaskCompletionSource that only CancelWithdrawAndContinueShutdown completes, so its task ends
 * when the user presses that command. SkipParkingCmd instead sets a flag that Park reads between
 * movements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Tools;
using Telvanex.Shared.Units;
using Telvanex.Classes;

namespace Telvanex.Controls.Dialogs
{
    public class RetractOrParkOnCloseDialogVM: IModalContentManager, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by SkipParkingCmd. Park checks it only after each movement returns, so a running
        /// movement is not interrupted; only the movements after it are skipped.
        /// </summary>
        private bool cancelParking;
        public event Action<bool>? CloseRequested;

        private readonly Bot bot;
        private readonly SystemSettings systemSettings;
        private Telvanex.Tools.PotentiostatToolVM PotentiostatTool;

        private bool enabled;
        public bool IsCellRegulationEnabled 
        { 
            get => enabled; 
            set
            { 
                enabled = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Created fresh by each Withdraw call and completed by CancelWithdrawAndContinueShutdown.
        /// Withdraw awaits it whether the move succeeds or fails.
        /// </summary>
        private TaskCompletionSource<bool>? _continueShutdownTcs;
        private bool shouldHeadBeWithdrawn;
        public bool ShouldHeadBeWithdrawn 
        { 
            get => shouldHeadBeWithdrawn; 
            set
            { 
                shouldHeadBeWithdrawn = value;
                NotifyPropertyChanged();
            }
        }
        private bool shouldHeadBeParked;
        public bool ShouldHeadBeParked 
        {
            get => shouldHeadBeParked; 
            set
            {
                shouldHeadBeParked = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Both start true so Exit and Cancel work while the question is shown; Park and Withdraw
        /// set them false and nothing here sets them back.
        /// </summary>
        private bool isModalDialogTrueEnabled = true;
        private bool isModalDialogFalseEnabled = true;

        public RetractOrParkOnCloseDialogVM(DeviceManager dm, SystemSettings systemSettings, PotentiostatToolVM potentiostatTool, StoringAndRestoringData storingAndRestoring, FunctionsUsedInPrinting3DAndListTool multiUsedData)
        {
            this.PotentiostatTool = potentiostatTool;
            // Throws before dm.Bot is read, so an instance only exists for a ready bot.
            if (!dm.IsBotReady)
            {
                throw new ArgumentException("Only show this dialog when the bot is ready");
            }

            bot = dm.Bot;
            this.systemSettings = systemSettings;

            cancelParking = false;

            IsCellRegulationEnabled = false; // this will give us an initialized, if just temporary state
            // Without a potentiostat the flag stays false. TurnOffCellRegulationIfFlagRequiresIt
            // also checks for presence, so that false never reaches the tool.
            if (potentiostatTool.IsPotentiostatPresent == true)
            {
                IsCellRegulationEnabled = potentiostatTool.Cell;
            }

            AskUser = true;
            ShouldHeadBeWithdrawn = systemSettings.AutoRetractOnExit;

            CancelWithdrawAndContinueShutdownCmd = new ManualDelegateCommand(_ => CancelWithdrawAndContinueShutdown(), Application.Current.Dispatcher);
            SkipParkingCmd = new ManualDelegateCommand(_ => CancelParking(), Application.Current.Dispatcher);
        }

        /// <summary>
        /// These four have private setters that raise no notification, so Park and Withdraw raise
        /// PropertyChanged for them by name after assigning.
        /// </summary>
        public bool AskUser { get; private set; }
        public bool Retracting { get; private set; }
        public bool IsParking { get; private set; }
        public string Status { get; private set; }
        private string? cancelWithdrawAndContinueShutdownText;
        public string? CancelWithdrawAndContinueShutdownText { get => cancelWithdrawAndContinueShutdownText; set { cancelWithdrawAndContinueShutdownText = value; NotifyPropertyChanged(); } }
        private bool isWithdrawalExecuted;
        public ManualDelegateCommand CancelWithdrawAndContinueShutdownCmd { get; }
        public ManualDelegateCommand SkipParkingCmd { get; }

        public string ContentForModalDialogTrue => "Exit";
        public string ContentForModalDialogFalse => "Cancel";
        public bool ShowModalDialogTrue => true;
        public bool ShowModalDialogFalse => true;
        public bool IsModalDialogTrueEnabled { 
            get => isModalDialogTrueEnabled; 
            set { 
                isModalDialogTrueEnabled = value; 
                NotifyPropertyChanged(); 
            } 
        }
        public bool IsModalDialogFalseEnabled
        {
            get => isModalDialogFalseEnabled;
            set {
                isModalDialogFalseEnabled = value; 
                NotifyPropertyChanged(); 
            }
        }
        public bool IsModalDialogTrueDefault => false;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Only stops a Z move that is in progress; it raises no CloseRequested itself.
        /// </summary>
        public void ModalDialogCancelled()
        {
            if(Retracting == true)
            {
                bot.StopMoveZ();
            }
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only ever switches regulation off. It sets Cell to false when the user left
        /// IsCellRegulationEnabled unchecked and a potentiostat exists; a checked box leaves Cell
        /// as it is.
        /// </summary>
        public void TurnOffCellRegulationIfFlagRequiresIt()
        {
            if (IsCellRegulationEnabled == false && PotentiostatTool.IsPotentiostatPresent == true)
            {
                PotentiostatTool.Cell = false;
            }
        }

        /// <summary>
        /// Raised only from Withdraw, when the Z axis is not initialized and there is nothing to
        /// retract.
        /// </summary>
        private void RequestClose()
        {
            CloseRequested?.Invoke(true);
        }


        public void Park()
        {
            IsModalDialogFalseEnabled = false;
            IsModalDialogTrueEnabled = false;

            AskUser = false;
            IsParking = true;
            Status = "Parking...";
            NotifyPropertyChanged(nameof(AskUser));
            NotifyPropertyChanged(nameof(IsParking));
            NotifyPropertyChanged(nameof(Status));

            // Run strictly in list order on the calling thread. Each Init call comes right before
            // the move of the same aligner: the mirror goes to zero and both laser aligners go to
            // 1000 µm.
            List<Action> movements = new List<Action>
            {
                bot.InitMirrorAligner,
                () => bot.SetMirrorPos(Length.Zero),
                bot.InitLaserAlignerX,
                () => bot.SetAlignerXPos(Length.FromMicrometer(1000)),
                bot.InitLaserAlignerY,
                () => bot.SetAlignerYPos(Length.FromMicrometer(1000))
            };
            SkipParkingCmd.Enable();
            // The finally block resets IsParking and disables SkipParkingCmd even if a movement
            // throws; the exception still reaches the caller of Park.
            try
            {
                foreach (var movement in movements)
                {
                    movement();
                    if (cancelParking == true)
                    {
                        break;
                    }
                }
            }
            finally
            {
                IsParking = false;
                NotifyPropertyChanged(nameof(IsParking));
                SkipParkingCmd.Disable();
            }
        }

        public async Task Withdraw()
        {
            // A new source per call, so a result set during an earlier withdrawal cannot let this
            // one finish early.
            _continueShutdownTcs = new TaskCompletionSource<bool>();

            IsModalDialogFalseEnabled = false;
            IsModalDialogTrueEnabled = false;
            // Cleared before the move, so a press of the cancel command during the move counts as
            // an abort and stops Z.
            isWithdrawalExecuted = false;

            AskUser = false;
            Retracting = true;
            CancelWithdrawAndContinueShutdownText = "Cancel withdrawal and continue shutdown";
            Status = "Withdrawing...";
            NotifyPropertyChanged(nameof(AskUser));
            NotifyPropertyChanged(nameof(Retracting));
            NotifyPropertyChanged(nameof(Status));

            // If Z is not initialized the dialog closes at once. If the query itself throws,
            // Withdraw returns without requesting a close.
            try
            {
                if (bot.IsInitialized(Bot.Axes.Z) == false)
                {
                    RequestClose();
                    return;
                }
            }
            catch 
            {
                return;
            }

            CancelWithdrawAndContinueShutdownCmd.Enable();
            try
            {
                bot.MoveZ(Bot.SpecialZPositions.FullyRetracted);
            }
            catch
            {
                // Moving failed, maybe the worktable was blocked by something,
                // or communications with the drivers had a hiccup.
                // So change to the "continue shutdown" state, but leave the window open.

                CancelWithdrawAndContinueShutdownText = "Continue shutdown after a failed withdrawal";

                // Marks the move as over, so a later press only releases the wait and does not
                // stop Z or clear ShouldHeadBeWithdrawn.
                isWithdrawalExecuted = true;

                await _continueShutdownTcs.Task;

                return;
            }
            isWithdrawalExecuted = true;
            CancelWithdrawAndContinueShutdownText = "Continue shutdown";
            Status = "Withdraw completed";
            NotifyPropertyChanged(nameof(Status));
            Thread.Sleep(1000);
            // Withdraw's task completes only after the user presses the continue command.
            await _continueShutdownTcs.Task;
        }

        private void CancelParking()
        {
            cancelParking = true;
            return;
        }

        /// <summary>
        /// Before the move has finished, a press is an abort: ShouldHeadBeWithdrawn is cleared and
        /// Z is stopped. Afterwards a press only releases Withdraw. TrySetResult ignores a second
        /// press, and the null check covers a press made before Withdraw has created the source.
        /// </summary>
        private void CancelWithdrawAndContinueShutdown()
        {
            if (isWithdrawalExecuted == false)
            {
                ShouldHeadBeWithdrawn = false; // ensure this is remembered. Needed in case of a failed withdrawal and later closing (without reopening the program) 
                bot.StopMoveZ();
            }

            _continueShutdownTcs?.TrySetResult(true);
        }

    }
}
