/*
 * WPF main window whose constructor only loads the layout declared in its markup.
 */
using System.Windows;

namespace Telvanex.FirmwareUpdater.View;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
