/*
 * Code-behind for the advanced angle view; it only loads its XAML.
 */
using System.Windows.Controls;
namespace Telvanex.Actions;

public partial class MeasureAngleAdvancedDescription : UserControl
{
    public MeasureAngleAdvancedDescription()
    {
        InitializeComponent();
    }
}
