/*
 * Code-behind for the stage control view, which keeps the StageControl it is built with; its data
 * context is set by whoever creates it.
 */
using System.Windows.Controls;

namespace Telvanex.Tools
{
    /// <summary>
    /// Interaction logic for StageControlView.xaml
    /// </summary>
    public partial class StageControlView : UserControl
    {
        private StageControl StageControlVM;

        public StageControlView(StageControl stageControl)
        {
            InitializeComponent();
            StageControlVM = stageControl;
        }
    }
}
