/*
 * Code-behind for the preset save dialog: it puts keyboard focus in the name box once loaded, and
 * its two buttons select every list entry or clear the list's selection.
 */
using System.Windows;

namespace Telvanex.Controls.Dialogs {
    // The UserControl for the SavePresetDialog.

    public partial class SavePresetDialog {

        public SavePresetDialog()
        {
            InitializeComponent();
        }

        private void SavePresetDialog_Loaded(object sender, RoutedEventArgs e)
        {
            nameTb.Focus();
        }

        private void SelectAllClick(object sender, RoutedEventArgs e)
        {
            list.SelectAll();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            list.SelectedItems.Clear();
        }
    }

}
