/*
 * Code-behind for a save-location chooser view that can receive its view model through a
 * constructor and focuses radioSuggested once it is loaded.
 */
using System.Windows;

namespace Telvanex.PlateEditor.Controls
{
    /// <summary>
    /// Interaction logic for SaveLocationChooser.xaml
    /// </summary>
    public partial class SaveLocationChooser
    {
        public SaveLocationChooser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the markup is loaded before DataContext is
        /// assigned.
        /// </summary>
        public SaveLocationChooser(SaveLocationChooserVM vm) : this()
        {
            DataContext = vm;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            radioSuggested.Focus();
        }
    }
}
