/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Telvanex.ProjectViewer
{
  public partial class GroupItem : UserControl
  {
    public GroupItem()
    {
      this.InitializeComponent();
    }
  }
}
