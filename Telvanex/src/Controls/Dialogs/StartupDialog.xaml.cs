using System.Windows;

namespace Telvanex.Controls.Dialogs {
    // The UserControl for the StartupDialog.
    // The corresponding ViewModel is defined in StartupDialogVM.cs.

    public partial class StartupDialog {

        /// <summary>
        /// Only loads the XAML; all state lives in StartupDialogVM.
        /// </summary>
        public StartupDialog()
        {
            InitializeComponent();
        }

    }

}
