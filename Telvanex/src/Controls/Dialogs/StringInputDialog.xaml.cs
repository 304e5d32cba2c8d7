using System.Windows;
using System.Windows.Controls;
using Telvanex.Tools;

namespace Telvanex.Controls.Dialogs
{
    // This is a UserControl.  This control is presented in an overlay by the ModalPanel and its View-Model defines
    // the input text, its validation and the OK/Cancel buttons.

    public partial class StringInputDialog : UserControl
    {
        /// <summary>
        /// Only loads the XAML; input, validation and buttons are handled by StringInputDialogVM.
        /// </summary>
        public StringInputDialog()
        {
            InitializeComponent();
        }
    }

}
