/*
 * Code-behind for a date-and-time picker: the calendar holds the day while two lists hold the hour
 * and minute, and SelectedDateTime combines or splits them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Shared.Controls
{
    /// <summary>
    /// Picks a date and a time to the minute. Apply raises DateTimeApplied with the chosen date
    /// and time, Cancel raises CloseRequested.
    /// </summary>
    public partial class DateTimePad : UserControl
    {
        public DateTimePad()
        {
            InitializeComponent();
            // Items are plain ints 0 to 23 and 0 to 59, which the getter's casts and the setter's
            // Hour and Minute assignments rely on.
            HourBox.ItemsSource = Enumerable.Range(0, 24);
            MinuteBox.ItemsSource = Enumerable.Range(0, 60);
        }

        public event EventHandler<DateTime>? DateTimeApplied;
        public event EventHandler? CloseRequested;

        public string Title { get; set; }

        public DateTime SelectedDateTime
        {
            // Seconds are dropped; e.g. a selected day with hour 14 and minute 5 gives that day at
            // 14:05, and a list with no selection counts as 0.
            get => (DateCalendar.SelectedDate ?? DateTime.Today).AddHours((int)(HourBox.SelectedItem ?? 0)).AddMinutes((int)(MinuteBox.SelectedItem ?? 0));
            set
            {
                DateCalendar.SelectedDate = value.Date;
                DateCalendar.DisplayDate = value.Date;
                HourBox.SelectedItem = value.Hour;
                MinuteBox.SelectedItem = value.Minute;
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e) => DateTimeApplied?.Invoke(this, SelectedDateTime);

        private void Cancel_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
