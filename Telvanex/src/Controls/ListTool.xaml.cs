/*
 * A list panel user control that gets a ListToolContext as its data context at construction. Its
 * inner control starts collapsed and is shown or hidden through SetIsExpanded, which keeps
 * IsExpanded in step with that visibility. When the list selection changes, the selected item is
 * scrolled into view unless the context reports a deletion in progress. The empty-state context
 * class here exposes two visibility flags and a processed count, and each raises a change
 * notification when set.
 */
using Telvanex.Classes;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaction logic for ListTool.xaml
    /// </summary>
    public partial class ListTool : UserControl
    {
        bool isExpanded;
        public bool IsExpanded { get => isExpanded;  private set => isExpanded = value; }

        public ListTool(Classes.ListToolContext dataContext)
        {
            InitializeComponent();
            DataContext = dataContext;

            // Collapsed at start to match IsExpanded, which defaults to false.
            control.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// IsExpanded has a private setter, so this method is the way other code changes it, and it
        /// always updates the inner control's visibility in the same call.
        /// </summary>
        internal void SetIsExpanded(bool isExpanded)
        {
            IsExpanded = isExpanded;
            if (isExpanded)
            {
                control.Visibility = System.Windows.Visibility.Visible;
            }
            else
            { 
                control.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void jobList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns without scrolling when the data context is not a ListToolContext, or when
            // its deletion flag is set.
            if (DataContext is not ListToolContext datCxt || datCxt.deletionInProgress)
                return;

            if (sender is ListView listView)
            {
                // Only an OrderableListBox is scrolled; any other ListView sender is ignored.
                if (listView is OrderableListBox jobLstView)
                {
                    listView.ScrollIntoView(jobLstView.SelectedItem);
                }
                else
                {
                    return;
                }
            }
        }
    }

    public class ListToolEmptyContext : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Both visibility flags start collapsed.
        /// </summary>
        public Visibility IsCalibMeasureDescriptionVisible { get => isCalibMeasureDescriptionVisible; set { isCalibMeasureDescriptionVisible = value; NotifyPropertyChanged("IsCalibMeasureDescriptionVisible"); } }
        private Visibility isCalibMeasureDescriptionVisible = Visibility.Collapsed;
        public Visibility IsMeasurementApplyVisible { get => isMeasurementApplyVisible; set { isMeasurementApplyVisible = value; NotifyPropertyChanged("IsMeasurementApplyVisible"); } }
        private Visibility isMeasurementApplyVisible = Visibility.Collapsed;
        int processedCount = 0;
        public int ProcessedCount { get => processedCount;
            private set 
            {
                processedCount = value;
                NotifyPropertyChanged("ProcessedCount");
            }
        }
    }
}
