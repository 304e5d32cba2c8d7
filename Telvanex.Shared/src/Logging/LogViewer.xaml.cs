/*
 * Code-behind for a log view control whose data context is the shared, bounded
 * LogViewerVM.LogEntries collection.
 */
using System.Windows;
using System.Windows.Controls;

using log4net;
using log4net.Core;

namespace Telvanex.Shared.Logging
{
    /// <summary>
    /// Interaktionslogik für LogViewer.xaml
    /// </summary>
    public partial class LogViewer : UserControl
    {
        public LogViewer()
        {
            InitializeComponent();
            // Every instance binds to the same static collection, so all viewers show the same
            // entries.
            this.DataContext = LogViewerVM.LogEntries;
        }

    }
}
