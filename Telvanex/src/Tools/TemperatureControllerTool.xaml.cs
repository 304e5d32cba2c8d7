/*
 * Code-behind for the temperature controller panel, bound to its view model and sharing the
 * oscilloscope model with the feed. The constructor shows the allowed setpoint range and asks the
 * view model to check temperature control. The set button checks the typed setpoint against that
 * range before handing it to the view model. A resize recomputes how much time the plot shows and
 * where that window sits. The other handlers refresh the curves, show or hide the advanced panel,
 * and let the mouse wheel scroll the zoom box.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Telvanex.Base.Resources;
using Telvanex.ProjectViewer;

namespace Telvanex.Tools
{
    /// <summary>
    /// Interação lógica para TemperatureControllerTool.xaml
    /// </summary>
    public partial class TemperatureControllerTool : UserControl
    {
        #region private fields

        private TemperatureControllerToolVM VM;
        private OscilloscopeModel osciloscopeModel;
        /// <summary>
        /// The border colour that a valid entry restores after a red error border.
        /// </summary>
        private SolidColorBrush DefaultTextBoxBorderBrush = new SolidColorBrush(Color.FromArgb(255, 171, 173, 179));

        #endregion

        public TemperatureControllerTool(TemperatureControllerToolVM vm, OscilloscopeModel osciloscopeMod)
        {
            InitializeComponent();
            RangePresenter.Text = $"{vm.AllowedMinTempCelsious}-{vm.AllowedMaxTempCelsius} °C";
            VM = vm;
            DataContext = vm;
            osciloscopeModel = osciloscopeMod;
            vm.CheckAndSetTemperatureControl();
        }

        private void setButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Invariant culture means a dot is the decimal separator whatever the user's
                // locale. Text that is not a number, such as an empty box, throws and lands in the
                // catch, which marks the box red but keeps the text.
                var temp = float.Parse(setText.Text, System.Globalization.CultureInfo.InvariantCulture);
                if (temp < VM.AllowedMinTempCelsious || temp > VM.AllowedMaxTempCelsius)
                {
                    setText.Text = "";
                    setText.BorderBrush = System.Windows.Media.Brushes.Red;
                    return;
                }

                // Accepting a setpoint also switches temperature control on.
                VM.TemperatureSetpointCelsius = temp;
                VM.TemperatureControl = true;
                setText.BorderBrush = DefaultTextBoxBorderBrush;
                setText.Text = "";


            }
            catch (Exception ex)
            {
                setText.BorderBrush = System.Windows.Media.Brushes.Red;
            }

        }

        private void oscillationRenderer_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            this.osciloscopeModel.oscillatorWidth = (this.osciloscopeModel.oscillatorWidth != 0) ? Math.Max(0, e.NewSize.Width) : e.NewSize.Width;
            this.osciloscopeModel.oscillatorHeight = (this.osciloscopeModel.oscillatorHeight != 0) ? Math.Max(0, e.NewSize.Height) : e.NewSize.Height;
            // The shown time span is the width over the sample rate, for example 600 units at 10
            // samples per second gives 60 s. The window then ends at the newest point of the first
            // source, so a last X of 125 gives 65 to 125. With no data yet, it runs from -60 to 0.
            this.osciloscopeModel.displayedTime = this.osciloscopeModel.oscillatorWidth / this.osciloscopeModel.SampFreq;
            if (this.osciloscopeModel.sources is null || this.osciloscopeModel.sources.Count == 0 || !this.osciloscopeModel.sources[0].rawPoints.Any())
            {
                this.osciloscopeModel.timeRange = new Interval( - 1 * this.osciloscopeModel.displayedTime, 0);
            }
            else 
            {
                this.osciloscopeModel.timeRange = new Interval(- 1 * this.osciloscopeModel.displayedTime + this.osciloscopeModel.sources[0].rawPoints.Last().X, this.osciloscopeModel.sources[0].rawPoints.Last().X);
            }
        }

        private void CheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Both the check and uncheck handlers refresh the displayed curves, so either change
            // of a curve checkbox redraws the plot.
            VM.UpdateDisplayedCurves();
        }

        private void CheckBox_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            VM.UpdateDisplayedCurves();
        }

        private void togBut_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.AdvancedInfoAndSettings.Visibility = System.Windows.Visibility.Visible;
        }

        private void togBut_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Collapsed hides the advanced panel and frees its layout space.
            this.AdvancedInfoAndSettings.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void ZoomComboBox_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            UiBehaviors.ScrollComboBox((ComboBox)sender, e);
        }
    }
}
