namespace Telvanex.ProjectViewer
{
    #region Using directives.
    using System.Windows.Controls;
    #endregion

    /// <summary>
    /// Interaction logic for SweepItem.xaml.
    /// </summary>
    public partial class SweepItem : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SweepItem"/> class.
        /// </summary>
        public SweepItem()
        {
            // Loads the markup for this control, which declares no content of its own.
            this.InitializeComponent();
        }
    }
}
