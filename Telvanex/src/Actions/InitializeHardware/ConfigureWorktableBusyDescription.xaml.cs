/*
 * A busy view shown by ConfigureWorktable while it waits for the user, with potentiostat options
 * and the live potential. The constructor picks the visible panel from the potentiostat view model
 * and subscribes to its potential updates. Dispose removes that subscription, and
 * ConfigureWorktable calls it when the action ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvanex.Base.Resources;
using Telvanex.Tools;

namespace Telvanex.Actions.InitializeHardware
{
    /// <summary>
    /// Interaction logic for ConfigureWorktableBusyDescription.xaml
    /// </summary>
    public partial class ConfigureWorktableBusyDescription : UserControl, IDisposable
    {
        private readonly PotentiostatToolVM PotentiostatToolVM;

        public ConfigureWorktableBusyDescription(PotentiostatToolVM potentiostatToolVM)
        {
            InitializeComponent();
            PotentiostatToolVM = potentiostatToolVM;
            try
            {
                // With a potentiostat present, the not-present notice is hidden, and the toggle is
                // disabled if cell regulation is already off. Without one, the options panel is
                // hidden instead.
                if (PotentiostatToolVM.IsPotentiostatPresent)
                {
                    potentiostatNotPresent.Visibility = Visibility.Collapsed;
                    if (!potentiostatToolVM.Cell)
                    {
                        toggleButton.IsEnabled = false;
                    }
                }
                else
                {
                    potentiostatOptions.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                throw;
            }
            PotentiostatToolVM.PotentialValueChanged += OnPotentialValueChange;
        }

        private void OnPotentialValueChange(double Value, PotentiostatToolVM.PrintingSolutions s)
        {
            // Shows the raw value with default formatting and ignores the solution argument.
            textBlockPotential.Text = Value.ToString();
        }

        private void toggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // A one-way switch: turning cell regulation off also disables the button, so this view
            // cannot turn it back on.
            toggleButton.IsEnabled = false;
            toggleButton.Content = "Cell regulation turned off";
            PotentiostatToolVM.Cell = false;
        }

        private void ComboBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ComboBox cb)
            {
                UiBehaviors.ScrollComboBox(cb, e);
            }
        }
        public void Dispose()
        {
            PotentiostatToolVM.PotentialValueChanged -= OnPotentialValueChange;
        }
    }
}
