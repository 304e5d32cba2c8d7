/*
 * Code-behind for the ResultGroupPresenter user control, and its constructor only calls
 * InitializeComponent to build the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaktionslogik für ResultGroupPresenter.xaml
    /// </summary>
    public partial class ResultGroupPresenter : UserControl
    {
        public ResultGroupPresenter()
        {
            InitializeComponent();
        }
    }
}
