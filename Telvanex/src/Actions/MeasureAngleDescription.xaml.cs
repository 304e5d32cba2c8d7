/*
 * Code-behind for the basic angle view; it only loads its XAML.
 */
using System.Windows.Controls;
namespace Telvanex.Actions;

public partial class MeasureAngleDescription : UserControl
{
    public MeasureAngleDescription()
    {
        InitializeComponent();
    }
}
