/*
 * Dialog that shows an initial text for editing; Save stores the edited text in ParameterValue,
 * sets a true dialog result and closes.
 */
using System.Windows;

namespace Telvanex.Tools.IontipFlowMonitoring
{
    public partial class EditParameterWindow : Window
    {
        public string ParameterValue { get; private set; }

        public EditParameterWindow(string initialValue)
        {
            InitializeComponent();
            ParameterValueTextBox.Text = initialValue;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            ParameterValue = ParameterValueTextBox.Text;
            DialogResult = true;
            Close();
        }
    }
}
