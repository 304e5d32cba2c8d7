/*
 * Lets an element ask for the number pad by raising a bubbling RequestNumberPad routed event. The
 * event arguments carry the QuantifiedValue to edit and the element that asked. An ancestor that
 * registered through the attached Add handler receives these arguments. By default, display-only
 * values and container values are filtered out before the event is raised.
 */
using Telvanex.Shared.Units;
using System.Windows;

namespace Telvanex.Controls
{
    public class NumberPadRequestArgs : RoutedEventArgs
    {
        public NumberPadRequestArgs(RoutedEvent e, QuantifiedValue q, FrameworkElement f) : base(e)
        {
            QuantifiedValue = q;
            Sender = f;
        }

        public QuantifiedValue QuantifiedValue { get; }
        public FrameworkElement Sender { get; }
    }

    public class NumberPadManager
    {
        public static readonly RoutedEvent RequestNumberPadEvent = EventManager.RegisterRoutedEvent(
            "RequestNumberPad",
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(NumberPadManager)
        );

        public static void AddRequestNumberPadHandler(DependencyObject o, RoutedEventHandler handler)
        {
            ((UIElement)o).AddHandler(RequestNumberPadEvent, handler);
        }

        public static void RemoveRequestNumberPadHandler(DependencyObject o, RoutedEventHandler handler)
        {
            ((UIElement)o).RemoveHandler(RequestNumberPadEvent, handler);
        }

        /// <summary>
        /// The event starts at contactHandler and bubbles from there, while sender is only stored
        /// in the arguments. With ignoreNonEditableFields true, QuantifiedDisplayValue and
        /// QuantifiedValueContainer instances return without raising anything. A null
        /// quantifiedValue matches neither type test and is passed on in the arguments.
        /// </summary>
        public static void RaiseNumberPadEvent(UIElement contactHandler, FrameworkElement sender, QuantifiedValue? quantifiedValue, bool ignoreNonEditableFields = true)
        {
            if (ignoreNonEditableFields)
            {
                if (quantifiedValue is QuantifiedDisplayValue) return;
                if (quantifiedValue is QuantifiedValueContainer) return;
            }
            contactHandler.RaiseEvent(new NumberPadRequestArgs(RequestNumberPadEvent, quantifiedValue!, sender));
        }
    }
}
