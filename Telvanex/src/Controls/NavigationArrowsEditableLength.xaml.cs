/*
 * A variant of the navigation arrows whose step size can be typed into a text box as well as
 * scaled tenfold. Each keystroke is checked so the resulting text must parse as a number from 0 to
 * 10000. The view model keeps StepSize and the editable StepSizeInMicrometers in step; setting the
 * double also sets StepSize.
 */
using Telvanex.Shared.Units;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaction logic for NavigationArrowsEditableLength.xaml
    /// </summary>
    public partial class NavigationArrowsEditableLength : UserControl
    {
        public NavigationArrowsEditableLength()
        {
            InitializeComponent();
        }

        private void nav_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(this);
        }

        private void nav_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                Keyboard.Focus(this);
        }

        private void nav_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsEnabled)
                Keyboard.Focus(this);
        }

        private void step_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox txtBoxSender = (TextBox)sender;
            // Builds the text the box would hold after this input. Example: with text "25", "5"
            // selected and input "3", the insert at index 1 gives "235", and removing one
            // character at index 2 gives "23".
            var text = txtBoxSender.Text.Insert(txtBoxSender.SelectionStart, e.Text);
            if (txtBoxSender.SelectionLength > 0)
                text = text.Remove(txtBoxSender.SelectionStart + 1, txtBoxSender.SelectionLength);
            // Marking the event handled cancels the keystroke, so invalid text never reaches the
            // box.
            e.Handled = !IsValid(text);
        }

        public static bool IsValid(string str)
        {
            var lengthOK = Double.TryParse(str, out var value);
            return lengthOK && value >= 0 && value <= 10000;
        }
    }

    public class NavigationArrowsEditableLengthVM : NavigationArrowsLengthVM, System.ComponentModel.INotifyPropertyChanged
    {

        private double stepSizeInMicrometers;

        public NavigationArrowsEditableLengthVM(INavigate<Length> navigator, Range<Length> stepSizeRange, NavigationArrowDirection directions) : base(navigator, stepSizeRange, directions)
        {
            // Replaces the base IncrCmd. From 0 it jumps to 1 micrometer, otherwise it multiplies
            // by ten while the result stays within the range maximum, and beyond that it sets
            // 10000 micrometers. Its own condition always returns true.
            IncrCmd = new(this,
                () =>
                {
                    if (StepSize.ToMicrometer() == 0)
                    {
                        StepSize = Length.FromMicrometer(1);
                        StepSizeInMicrometers = 1;
                    }
                    else
                    {
                        if (StepSize * 10 <= stepSizeRange.Max)
                        {
                            StepSize = StepSize * 10;
                            StepSizeInMicrometers = StepSizeInMicrometers * 10;
                        }
                        else
                        {
                            StepSize = Length.FromMicrometer(10000);
                            StepSizeInMicrometers = 10000;
                        }
                    }
                    StepSizeInMicrometers = Math.Round(StepSizeInMicrometers, 2);
                },
                () => true);
            // Divides by ten while the result stays at or above the range minimum, otherwise sets
            // 0.01 micrometers. Both commands then round the double to two decimals.
            DecrCmd = new(this,
                () =>
                {
                    if (StepSize / 10 >= stepSizeRange.Min)
                    {
                        StepSize = StepSize / 10;
                        StepSizeInMicrometers = StepSizeInMicrometers / 10;
                    }
                    else
                    {
                        StepSize = Length.FromMicrometer(0.01);
                        StepSizeInMicrometers = 0.01;
                    }
                    StepSizeInMicrometers = Math.Round(StepSizeInMicrometers, 2);
                },
                () => true);
            // Sets only the backing field, without notification, to match the 10 micrometer step
            // the base constructor applies.
            stepSizeInMicrometers = 10;
        } 

        public double StepSizeInMicrometers
        {
            get
            {
                return stepSizeInMicrometers;
            }
            set
            {
                stepSizeInMicrometers = value;
                NotifyPropertyChanged(nameof(StepSizeInMicrometers));
                StepSize = Length.FromMicrometer(value);
            }
        }

    }
}
