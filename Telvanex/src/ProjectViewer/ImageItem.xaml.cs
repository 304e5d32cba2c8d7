/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.ProjectViewer;

public partial class ImageItem : UserControl
{
    public ImageItem()
    {
        InitializeComponent();
    }
}
