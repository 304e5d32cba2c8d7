using System.Windows;

namespace Telvanex.Controls.Dialogs {
    // The UserControl for the WorktableInitDialog.
    // The ViewModel is defined in WorktableInitDialogVM.cs.

    public partial class WorktableInitDialog {

        /// <summary>
        /// Only loads the XAML; the init sequence is run by WorktableInitDialogVM.
        /// </summary>
        public WorktableInitDialog()
        {
            InitializeComponent();
        }

    }

}
