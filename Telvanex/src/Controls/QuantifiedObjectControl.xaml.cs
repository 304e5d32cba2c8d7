/*
 * Code-behind for a value control whose button click either opens the number pad for the bound
 * QuantifiedValue or, when Command is set, runs that command instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvanex.Shared.Units;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaction logic for QuantifiedObjectControl.xaml
    /// </summary>
    public partial class QuantifiedObjectControl
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(QuantifiedObjectControl));

        /// <summary>
        /// DoHandleClicks, IsControlAvailable and ShowBusyIndicator all default to true when they
        /// are not set.
        /// </summary>
        public static readonly DependencyProperty DoHandleClicksProperty = DependencyProperty.Register("DoHandleClicks", typeof(bool), typeof(QuantifiedObjectControl), new PropertyMetadata(true));

        public static readonly DependencyProperty IsControlAvailableProperty = DependencyProperty.Register("IsControlAvailable", typeof(bool), typeof(QuantifiedObjectControl), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowBusyIndicatorProperty = DependencyProperty.Register("ShowBusyIndicator", typeof(bool), typeof(QuantifiedObjectControl), new PropertyMetadata(true));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public bool DoHandleClicks
        {
            get { return (bool)GetValue(DoHandleClicksProperty); }
            set { SetValue(DoHandleClicksProperty, value); }
        }

        public bool IsControlAvailable
        {
            get { return (bool)GetValue(IsControlAvailableProperty); }
            set { SetValue(IsControlAvailableProperty, value); }
        }

        public bool ShowBusyIndicator
        {
            get { return (bool)GetValue(ShowBusyIndicatorProperty); }
            set { SetValue(ShowBusyIndicatorProperty, value); }
        }

        public QuantifiedObjectControl()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // ShowEditor returns true on both paths, so every click is marked handled and stops
            // routing further up.
            e.Handled = ShowEditor(sender);
        }

        private bool ShowEditor(object sender)
        {
            if (Command == null)
            {
                // A DataContext of any other type yields null here, and that null is passed to the
                // number pad unchanged.
                QuantifiedValue qv = DataContext as QuantifiedValue;
                NumberPadManager.RaiseNumberPadEvent(this, (FrameworkElement)sender, qv, true);
                return true;
            }
            else
            {
                // The control itself is the command parameter, and CanExecute is not checked
                // before executing.
                Command.Execute(this);
                return true;
            }
        }
    }
}
