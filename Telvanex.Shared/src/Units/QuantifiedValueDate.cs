/*
 * Wraps a DateTime as a date-only quantified value and gives it a command that opens a modal date
 * picker. The command builds a borderless window on the UI thread around a DatePad and waits in
 * ShowDialog. When a date is applied, it is written into Value as yyyy-MM-dd text and kept for the
 * next opening. Text coming back in, through Deserialize, FromUnitString or ParseUnitString, is
 * tried against the same three forms in the same order: round-trip, date-only, then a general
 * invariant parse that treats zone-less text as local.
 */
using Telvanex.Shared.Commands;
using Telvanex.Shared.Controls;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

namespace Telvanex.Shared.Units
{
    // Date-only control — no time, no clock.
    public class QuantifiedValueDate : QuantifiedValueT<DateTime>
    {
        /// <summary>
        /// Standard round-trip pattern; with DateTimeStyles.RoundtripKind, text written with this
        /// pattern reads back with the same DateTimeKind it was written from.
        /// </summary>
        private const string IsoRoundtripFormat = "o";
        /// <summary>
        /// Date-only output format: hours and minutes are dropped, so text written by this class
        /// carries no time of day.
        /// </summary>
        private const string IsoDateFormat = "yyyy-MM-dd";

        /// <summary>
        /// Start date for the picker; it begins at the moment the object is created and changes
        /// only when the user applies a date, so a repeat opening starts from the last choice.
        /// </summary>
        private DateTime lastSetDateTime = DateTime.Now;

        /// <summary>
        /// Builds Command on top of the base setup; each execution creates a fresh pad, header and
        /// window, so no UI state survives between openings except lastSetDateTime.
        /// </summary>
        public QuantifiedValueDate(string title, DateTime t, SynchStrategies s = SynchStrategies.None)
            : base(title, t, s)
        {
            Command = new DelegateCommand(_ =>
            {
                // Invoke runs the body on the UI thread and blocks the calling thread until the
                // dialog has closed, so a command fired from a worker thread still gets a working
                // window.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Falls back to a generic caption when the base Title is null or empty; the
                    // header text below reads pad.Title, so both show the same caption.
                    var pad = new DatePad
                    {
                        Title = string.IsNullOrEmpty(Title) ? "Select date" : Title,
                        SelectedDateTime = lastSetDateTime
                    };

                    // Header
                    var grid = new Grid();
                    // A fixed 30-pixel header row sits over an Auto row that sizes to the pad;
                    // with SizeToContent, the window ends up exactly the header plus the pad.
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    var headerBorder = new Border { Height = 30, Background = Brushes.Black };
                    var titleTextBlock = new TextBlock
                    {
                        Text = pad.Title,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(10, 0, 0, 0),
                        FontSize = 14
                    };

                    var closeButton = new Button
                    {
                        Content = "✕",
                        Width = 30,
                        Height = 30,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Background = Brushes.Transparent,
                        Foreground = Brushes.White,
                        BorderThickness = new Thickness(0),
                        FontSize = 16,
                        Cursor = Cursors.Hand
                    };

                    // Title and close button share one cell; their left and right alignments keep
                    // them at opposite ends of the header.
                    var headerGrid = new Grid();
                    headerGrid.Children.Add(titleTextBlock);
                    headerGrid.Children.Add(closeButton);
                    headerBorder.Child = headerGrid;

                    var mainBorder = new Border { Background = Brushes.Transparent, Child = pad };

                    Grid.SetRow(headerBorder, 0);
                    Grid.SetRow(mainBorder, 1);

                    grid.Children.Add(headerBorder);
                    grid.Children.Add(mainBorder);

                    // WPF allows AllowsTransparency only together with WindowStyle.None, which
                    // also removes the system title bar and its close box; the custom header
                    // stands in for both.
                    var wnd = new Window
                    {
                        Content = grid,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = Application.Current?.MainWindow,
                        ResizeMode = ResizeMode.NoResize,
                        Background = Brushes.Transparent,
                        AllowsTransparency = true,
                        WindowStyle = WindowStyle.None
                    };

                    // With no system title bar, this handler is what lets the user move the
                    // window, by dragging the black header.
                    headerBorder.MouseLeftButtonDown += (r, e) => wnd.DragMove();

                    // Declared first and assigned later so that each lambda can name both
                    // handlers, including itself, to unsubscribe them.
                    EventHandler<DateTime>? appliedHandler = null;
                    EventHandler? closeHandler = null;

                    // Setting DialogResult on a window opened with ShowDialog closes it, and
                    // ShowDialog returns false.
                    closeButton.Click += (v, e) =>
                    {
                        pad.DateTimeApplied -= appliedHandler;
                        pad.CloseRequested -= closeHandler;
                        wnd.DialogResult = false;
                    };

                    // The picked date is stored as yyyy-MM-dd text, the same form ToUnitString
                    // writes, so any time of day in dt is lost from Value; lastSetDateTime keeps
                    // dt whole.
                    appliedHandler = (x, dt) =>
                    {
                        try
                        {
                            Value = dt.ToString(IsoDateFormat, CultureInfo.InvariantCulture);
                            lastSetDateTime = dt;
                        }
                        finally
                        {
                            // Runs even if assigning Value throws: the handlers are released and
                            // the dialog closes with true, while lastSetDateTime keeps its earlier
                            // value because its assignment was skipped.
                            pad.DateTimeApplied -= appliedHandler;
                            pad.CloseRequested -= closeHandler;
                            wnd.DialogResult = true;
                        }
                    };

                    closeHandler = (y, ea) =>
                    {
                        // Close ("Cancel") — do not apply, but release handlers and mark canceled.
                        pad.DateTimeApplied -= appliedHandler;
                        pad.CloseRequested -= closeHandler;
                        wnd.DialogResult = false;
                    };

                    // Subscribed only after both handler variables hold their lambdas, so the
                    // unsubscribes inside them remove these same delegates.
                    pad.DateTimeApplied += appliedHandler;
                    pad.CloseRequested += closeHandler;

                    try
                    {
                        wnd.ShowDialog();
                    }
                    finally
                    {
                        // Detaches both handlers again however the dialog ends, including an
                        // exception thrown out of ShowDialog.
                        pad.DateTimeApplied -= appliedHandler;
                        pad.CloseRequested -= closeHandler;
                    }
                });
            });
        }

        /// <summary>
        /// Range-bounded variant; it passes the range to the base and does not build Command, so
        /// Command is null on objects made this way.
        /// </summary>
        public QuantifiedValueDate(string title, DateTime t, Range<DateTime> range, SynchStrategies strategy = SynchStrategies.None)
            : base(title, t, range, strategy)
        {
        }

        public ICommand Command { get; }

        /// <summary>
        /// Reads the title and value text from the XML element and tries the three accepted forms
        /// in turn. It throws FormatException, naming the rejected text, only when all three fail.
        /// The result comes from the two-argument constructor, so it has no range, uses
        /// SynchStrategies.None and gets a Command.
        /// </summary>
        public static QuantifiedValueDate Deserialize(XmlReader reader)
        {
            var tuple = GetTitleValueAttributes<QuantifiedValueDate>(reader);

            if (DateTime.TryParseExact(tuple.Item2, IsoRoundtripFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            {
                return new QuantifiedValueDate(tuple.Item1, dt);
            }
            // Exact date-only form; with no time and no zone, the result has midnight as its time
            // and Kind Unspecified.
            if (DateTime.TryParseExact(tuple.Item2, IsoDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
            {
                return new QuantifiedValueDate(tuple.Item1, dt);
            }
            // Fallback for other invariant forms: text without a zone is read as local time and
            // kept local, as ToUnitString writes it back without a zone.
            if (DateTime.TryParse(tuple.Item2, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
            {
                return new QuantifiedValueDate(tuple.Item1, dt);
            }
            throw new FormatException($"Cannot parse DateTime value '{tuple.Item2}' during QuantifiedValueDateTime.Deserialize.");
        }

        /// <summary>
        /// Same order as Deserialize, but the last step is DateTime.Parse, which itself throws
        /// FormatException for text none of the forms accept and ArgumentNullException for null.
        /// </summary>
        protected override DateTime FromUnitString(string unitString)
        {
            if (DateTime.TryParseExact(unitString, IsoRoundtripFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            {
                return dt;
            }
            if (DateTime.TryParseExact(unitString, IsoDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
            {
                return dt;
            }
            return DateTime.Parse(unitString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
        }

        /// <summary>
        /// Drops the time of day and any zone, so a value read from round-trip text is written back
        /// as its date only.
        /// </summary>
        protected override string ToUnitString(DateTime t)
        {
            return t.ToString(IsoDateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Non-throwing twin of FromUnitString: same three forms in the same order, returning false
        /// with default(DateTime) in t when none match.
        /// </summary>
        protected override bool ParseUnitString(string unitString, out DateTime t)
        {
            if (DateTime.TryParseExact(unitString, IsoRoundtripFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
            {
                return true;
            }
            if (DateTime.TryParseExact(unitString, IsoDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
            {
                return true;
            }
            return DateTime.TryParse(unitString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out t);
        }
    }
}
