using System.Windows.Controls;

namespace Telvanex.InstrumentController
{
    /// <summary>
    /// Status-bar toggle between the bottom and the top camera.
    /// </summary>
    public partial class CameraSwitcher : UserControl
    {
        public CameraSwitcher()
        {
            InitializeComponent();
        }
    }
}
