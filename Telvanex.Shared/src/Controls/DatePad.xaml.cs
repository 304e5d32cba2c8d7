/*
 * Code-behind for a date picker: SelectedDateTime reads and writes the calendar's selection, and
 * the Apply and Cancel buttons forward it to listeners through events.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Shared.Controls
{
    /// <summary>
    /// Picks a date. Apply raises DateTimeApplied with the chosen date, Cancel raises
    /// CloseRequested.
    /// </summary>
    public partial class DatePad : UserControl
    {
        public DatePad()
        {
            InitializeComponent();
        }

        public event EventHandler<DateTime>? DateTimeApplied;
        public event EventHandler? CloseRequested;

        public string Title { get; set; }

        public DateTime SelectedDateTime
        {
            // With nothing selected in the calendar, today's date is reported.
            get => DateCalendar.SelectedDate ?? DateTime.Today;
            set
            {
                // Only the date part is kept; DisplayDate moves the calendar to the month holding
                // it.
                DateCalendar.SelectedDate = value.Date;
                DateCalendar.DisplayDate = value.Date;
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e) => DateTimeApplied?.Invoke(this, SelectedDateTime);

        private void Cancel_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
