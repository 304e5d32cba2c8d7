/*
 * Code-behind for the plate view, exposing a bindable SelectedItem and a bubbling PatternClicked
 * routed event. Mouse-up handlers wired to shapes in the markup read the clicked element's
 * DataContext and raise PatternClicked carrying the data pattern behind it. Point grids raise
 * their nested Points pattern instead of the owning pattern.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataTypes = Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor.Controls
{
    public partial class PlateView : UserControl
    {
        /// <summary>
        /// Registered with typeof(object) and no metadata, so any value is accepted and no change
        /// callback runs.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(PlateView));

        /// <summary>
        /// Bubble routing lets ancestors of the view handle PatternClicked without subscribing to
        /// this control directly.
        /// </summary>
        public static readonly RoutedEvent PatternClickedEvent = EventManager.RegisterRoutedEvent(
             nameof(PatternClicked), RoutingStrategy.Bubble, typeof(PatternClickedEventHandler), typeof(PlateView));

        // Provide CLR accessors for the event
        public event PatternClickedEventHandler PatternClicked
        {
            add { AddHandler(PatternClickedEvent, value); }
            remove { RemoveHandler(PatternClickedEvent, value); }
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public PlateView()
        {
            InitializeComponent();
        }

        public class PatternClickedEventArgs : RoutedEventArgs
        {
            public DataTypes.Pattern Pattern { get; }

            /// <summary>
            /// Binds the arguments to PatternClickedEvent, so RaiseEvent routes them to
            /// PatternClicked handlers.
            /// </summary>
            public PatternClickedEventArgs(DataTypes.Pattern pattern)
                : base(PatternClickedEvent)
            {
                Pattern = pattern;
            }
        }

        public delegate void PatternClickedEventHandler(object sender, PatternClickedEventArgs args);

        private void Shape_MouseUp(object sender, MouseEventArgs args)
        {
            var pattern = sender.GetDataContext<VisiblePattern>();

            // Clicks on elements without a VisiblePattern context, or whose pattern is unset, are
            // ignored silently.
            if (pattern?.Pattern == null)
                return;

            RaiseEvent(new PatternClickedEventArgs(pattern.Pattern));
        }

        private void Points_MouseUp(object sender, MouseEventArgs args)
        {
            var pointsPattern = sender.GetDataContext<PointPattern>();

            // Every link in the chain from the context to the Points pattern must be non-null,
            // otherwise nothing is raised.
            if (pointsPattern?.Pattern?.Shape?.Points == null)
                return;

            // Reports the nested Points pattern, not the owning pattern that carries the shape.
            RaiseEvent(new PatternClickedEventArgs(pointsPattern.Pattern.Shape.Points));
        }
    }
}
