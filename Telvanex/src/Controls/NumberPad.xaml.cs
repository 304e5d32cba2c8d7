/*
 * Code-behind for a number pad control that edits the NumberPadVM held in its DataContext. Each
 * time the DataContext changes it raises a bubbling NewFieldLoaded event and arranges for the
 * value text box to have all its text selected, so typing replaces the old value. Digit buttons
 * append through the view model. Enter applies the value and Escape runs the close command.
 * Letters typed into the value box are moved into the unit box. The two text boxes are captured in
 * their Loaded handlers, so the selection helpers do nothing until the value box has loaded.
 */
#pragma warning disable CS8618, CS0067

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaktionslogik für NumberPad.xaml
    /// </summary>
    public partial class NumberPad : UserControl
    {
        /// <summary>
        /// Bubbling routed event raised on every DataContext change, so ancestors learn that a new
        /// field is shown; it is attached through the static Add and Remove methods below.
        /// </summary>
        public static readonly RoutedEvent NewFieldLoadedEvent = EventManager.RegisterRoutedEvent(
           "NewFieldLoaded",
           RoutingStrategy.Bubble,
           typeof(RoutedEventHandler),
           typeof(NumberPad)
       );

        /// <summary>
        /// Set when a view model arrives whose value is not the empty string; the next TextChanged
        /// of the value box, when the binding pushes the new text, selects all of it and clears the
        /// flag.
        /// </summary>
        private bool selectTextOnNextTextChange;
        /// <summary>
        /// Null until the XAML Loaded handler for the unit box has run; the letter redirect below
        /// is skipped while it is null.
        /// </summary>
        private TextBox? unitTextBox;
        private TextBox? valueTextBox;

        public static void AddNewFieldLoadedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            // Objects that are not UIElements are ignored without error.
            if (d is UIElement element)
            {
                element.AddHandler(NewFieldLoadedEvent, handler);
            }
        }
        public static void RemoveNewFieldLoadedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            if (d is UIElement element)
            {
                element.RemoveHandler(NewFieldLoadedEvent, handler);
            }
        }

        public NumberPad()
        {
            InitializeComponent();
            DataContextChanged += NumberPad_DataContextChanged;
        }

        private void NumberPad_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Raised before any checks, so it fires for every change, including a change to a null
            // or non-NumberPadVM context.
            RaiseEvent(new RoutedEventArgs()
            {
                RoutedEvent = NewFieldLoadedEvent,
            });

            // When both models carry the same text, the binding leaves the text unchanged and no
            // TextChanged follows, so the selection is made right away; for example, moving from
            // one field showing "5" to another showing "5".
            if (e.OldValue is NumberPadVM oldVm && e.NewValue is NumberPadVM newVm && oldVm.Value == newVm.Value)
            {
                selectTextOnNextTextChange = false;
                SelectValueText();
                return;
            }
            // For a new context that is not a NumberPadVM, or whose value is the empty string, the
            // flag keeps whatever value it had.
            if (e.NewValue is NumberPadVM newVM && newVM.Value != string.Empty)
            {
                selectTextOnNextTextChange = true;
            }
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (selectTextOnNextTextChange)
            {
                SelectValueText();
                selectTextOnNextTextChange = false;
            }
        }

        private void Number_Click(object sender, RoutedEventArgs e)
        {
            // Each digit button carries the text to append in its own DataContext; the view model
            // turns it into a string.
            var num = ((FrameworkElement)sender).DataContext;

            if (DataContext is not NumberPadVM vm)
            {
                return;
            }

            vm.AppendNumber(num);
            // Puts the caret after the appended digits; this relies on the value box having loaded
            // and Value being non-null after AppendNumber.
            valueTextBox!.CaretIndex = vm.Value!.Length;
        }

        private void unitTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            unitTextBox = (TextBox)sender;
        }

        private void textBox_Loaded(object sender, RoutedEventArgs e)
        {
            valueTextBox = (TextBox)sender;
            // Loaded has already made the selection, so a pending flag is dropped to avoid
            // selecting again on the first text change.
            SelectValueText();
            selectTextOnNextTextChange = false;
        }

        private void textBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Selects again whenever the box is shown or hidden.
            SelectValueText();
        }

        private void SelectValueText()
        {
            if (valueTextBox == null)
            {
                return;
            }
            // If the box is unfocused, focus is requested and no selection is made here.
            if (valueTextBox.IsFocused)
            {
                SelectAllTextHandler(valueTextBox, new RoutedEventArgs());
            }
            else
            {
                valueTextBox.Focus();
            }
        }

        private void HandleControlKeys(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter and Escape assume the DataContext is a NumberPadVM.
            NumberPadVM? vm = DataContext as NumberPadVM;
            if (e.Key == Key.Enter)
            {
                vm!.ApplyValue();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                vm!.CloseNumberPadCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void textBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var firstChar = e.Text.First();
            // Only the first typed character is checked. Letters other than e and E are taken out
            // of the value box because the view model's number split accepts e and E as exponent
            // markers. Example: typing "m" after "12" leaves the value at "12" and sets the unit
            // box to "m".
            if (char.IsLetter(firstChar)
                && firstChar != 'e' && firstChar != 'E' //HOTFIX
                && unitTextBox != null
                && unitTextBox.Visibility == Visibility.Visible)
            {
                unitTextBox.Text = e.Text;
                unitTextBox!.Focus();
                // Clears any selection and puts the caret after the typed letter, so further
                // letters extend the unit.
                unitTextBox.Select(0, 0);
                unitTextBox.CaretIndex = unitTextBox.Text.Length;
                e.Handled = true;
            }
        }

        private void SelectAllTextHandler(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
            // Gives the box keyboard focus as well, so the selected text is replaced by the next
            // key press.
            Keyboard.Focus((TextBox)sender);
        }
    }
}
