/*
 * Code-behind for a potentiostat control panel that passes user input to a PotentiostatToolVM and
 * an OscilloscopeModel, and reflects their state back on screen. The constructor subscribes to the
 * view model's status and voltage-text events, then shows the current status once. The set-voltage
 * button is enabled only while the typed value lies within the range allowed for the chosen
 * printing solution. Changing the solution or applying a potential asks the view model to recheck
 * via RequestRelPotCheck. Resizing the plot area recomputes the oscilloscope's visible time
 * window.
 */
using Telvanex.Controls.Dialogs;
using Telvanex.Data;
using Telvanex.ProjectViewer;
using Telvanex.Shared;
using PalmSens.Comm;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;


using System.Windows.Documents;
using Telvanex.Classes;
using Telvanex.Devices;
using System.IO.Packaging;
using Telvanex.Base.Resources;
using System.Windows.Media.Animation;

namespace Telvanex.Tools
{
    /// <summary>
    /// Interaction logic for PotentiostatTool.xaml
    /// </summary>
    public partial class PotentiostatTool : UserControl
    {
        private PotentiostatToolVM PotentiostatToolVM;
        private OscilloscopeModel osciloscopeModel;

        public PotentiostatTool(PotentiostatToolVM potentiostatVM, OscilloscopeModel osciloscopeModel)
        {
            InitializeComponent();
            PotentiostatToolVM = potentiostatVM;
            this.PotentiostatToolVM.CurrentStatusChanged += CurrentStatusChanged;
            this.PotentiostatToolVM.VoltageTextChanged += VoltageTextChanged;
            // Called once directly so the status label is correct before the first
            // CurrentStatusChanged event fires.
            CurrentStatusChanged(PotentiostatToolVM.CurrentStatus);
            this.osciloscopeModel = osciloscopeModel;

            DataContext = potentiostatVM;

            printSolutionComboBox.ItemsSource = PotentiostatToolVM.ComboboxItems;
            // The selection is built as an enum/description pair, the same shape that
            // printSolutionCombo_SelectionChanged unpacks from its added items.
            printSolutionComboBox.SelectedItem = new Tuple<Enum, string>(PotentiostatToolVM.PrintingSolution, EnumHelper.GetDescription(PotentiostatToolVM.PrintingSolution));
            // The speed-control panel starts hidden and is shown only through the
            // toggleAdvancedSet handlers.
            PotentiostatToolVM.SpeedControlVisib = Visibility.Hidden;
        }

        private void Button_SetVoltage(object sender, RoutedEventArgs e)
        {
            //safety
            if (PotentiostatToolVM.IsCheckedPrintSpeedControl == true)
            {
                // Answering Yes turns off print speed control and then applies the potential. Any
                // other answer returns without changing anything.
                if (CustomMessageBox.Show("Warning", "If we apply a new potential, the potential gradient and the print speed control will be disabled! Apply new potential ?",
                    MessageBoxButton.YesNo, CustomMessageBoxImage.Information, "").Equals(MessageBoxResult.Yes))
                {
                    PotentiostatToolVM.IsCheckedPrintSpeedControl = false;
                }
                else
                {
                    return;
                }
            }
            // Empty text is ignored. Otherwise the text goes to the view model unparsed, the box
            // is cleared, and a relative-potential check is requested.
            if (setVoltage.Text != "" && setVoltage.Text != null)
            {
                PotentiostatToolVM.setPotential = setVoltage.Text;
                setVoltage.Text = "";
                PotentiostatToolVM.RequestRelPotCheck();
            }
        }

        private void CurrentStatusChanged(ReadingStatus value)
        {
            // The label's text and brush are set inside MainThread.Run rather than directly.
            MainThread.Run(() =>
            {
                currentStat.Text = value.ToString();
                // OK uses the theme's TextForegroundBrush, which is null if that resource is not
                // found. Every other status is shown in yellow.
                if (value == ReadingStatus.OK)
                    currentStat.Foreground = TryFindResource("TextForegroundBrush") as System.Windows.Media.Brush;
                else
                    currentStat.Foreground = Brushes.Yellow;
            });
        }

        private void VoltageTextChanged(string value)
        {
            try
            {

                double valueAsDouble = Convert.ToDouble(value);


                // Every solution except Other shares the copper-and-gold bounds. For example, a
                // value just above AllowedMaxCopperAndGold disables the button unless Other is
                // selected.
                if (PotentiostatToolVM.PrintingSolution != PotentiostatToolVM.PrintingSolutions.Other)
                {
                    if (valueAsDouble < PotentiostatToolVM.AllowedMinCopperAndGold || valueAsDouble > PotentiostatToolVM.AllowedMaxCopperAndGold)
                    {
                        setButton.IsEnabled = false;
                    }
                    else
                    {
                        setButton.IsEnabled = true;
                    }
                }
                else
                {
                    if (valueAsDouble < PotentiostatToolVM.AllowedMinOther || valueAsDouble > PotentiostatToolVM.AllowedMaxOther)
                    {
                        setButton.IsEnabled = false;
                    }
                    else
                    {
                        setButton.IsEnabled = true;
                    }
                }
            }
            catch
            {
                setButton.IsEnabled = false;
            }

        }

        private void printSolutionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first newly selected item is read, and it is cast to the enum/description
            // tuple used for ComboboxItems.
            var printSolution = (PotentiostatToolVM.PrintingSolutions)((Tuple<Enum, string>)e.AddedItems[0]).Item1;
            // Reselecting the current solution still assigns it but does not trigger
            // RequestRelPotCheck.
            bool stateHasChanged = printSolution != PotentiostatToolVM.PrintingSolution;
            PotentiostatToolVM.PrintingSolution = printSolution;
            if (stateHasChanged)
                PotentiostatToolVM.RequestRelPotCheck();
        }

        private void oscillationRenderer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            osciloscopeModel.oscillatorWidth = osciloscopeModel.oscillatorWidth != 0 ? Math.Max(0, e.NewSize.Width) : e.NewSize.Width;
            osciloscopeModel.oscillatorHeight = osciloscopeModel.oscillatorHeight != 0 ? Math.Max(0, e.NewSize.Height) : e.NewSize.Height;

            // The visible time span is the plot width divided by the sample frequency. For
            // example, 500 wide at SampFreq 100 gives 5.
            osciloscopeModel.displayedTime = osciloscopeModel.oscillatorWidth / osciloscopeModel.SampFreq;

            // With no samples, the window ends at zero, giving (-5, 0) for the example above.
            // Otherwise it ends at the last raw point's X, so a last X of 12 gives (7, 12).
            if (osciloscopeModel.sources is null || osciloscopeModel.sources.Count == 0 || !osciloscopeModel.sources[0].rawPoints.Any())
                osciloscopeModel.timeRange = new Interval(-1 * osciloscopeModel.displayedTime, 0);
            else
                osciloscopeModel.timeRange = new Interval(-1 * osciloscopeModel.displayedTime + osciloscopeModel.sources[0].rawPoints.Last().X, osciloscopeModel.sources[0].rawPoints.Last().X);
        }

        /// <summary>
        /// Checking or unchecking a box re-runs the same curve refresh.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            PotentiostatToolVM.UpdateDisplayedCurves();
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            PotentiostatToolVM.UpdateDisplayedCurves();
        }


        private void ZoomComboBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            UiBehaviors.ScrollComboBox(sender as ComboBox, e);
        }

        private void togBut_Checked(object sender, RoutedEventArgs e)
        {
            // Hidden, unlike Collapsed, keeps the panel's layout space when it is switched off.
            AdvancedInfoAndSettings.Visibility = Visibility.Visible;
        }

        private void togBut_Unchecked(object sender, RoutedEventArgs e)
        {
            AdvancedInfoAndSettings.Visibility = Visibility.Hidden;
        }

        private void setTargetTime_Click(object sender, RoutedEventArgs e)
        {

        }

        private void toggleAdvancedSet_Checked(object sender, RoutedEventArgs e)
        {
            // Visibility is stored on the view model, so anything bound to SpeedControlVisib
            // follows this toggle.
            PotentiostatToolVM.SpeedControlVisib = Visibility.Visible;
        }

        private void toggleAdvancedSet_Unchecked(object sender, RoutedEventArgs e)
        {
            PotentiostatToolVM.SpeedControlVisib = Visibility.Hidden;
        }
    }
}
