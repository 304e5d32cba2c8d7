/*
 * Hosts a ConsoleVM. It keeps the output scrolled to the newest entry, keeps keyboard focus in
 * inputBlock, and closes its window when the view model requests exit. The DataContextChanged
 * handler is attached before the DataContext is set, so the same handler that reacts to later
 * swaps also wires up the first view model.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Telvanex.Base.Controls
{
    /// <summary>
    /// Interaction logic for ConsoleView.xaml
    /// </summary>
    public partial class ConsoleView : UserControl
    {
        public ConsoleVM Console { get; private set; }

        public ConsoleView( ConsoleVM consoleVM )
        {
            InitializeComponent();
            this.DataContextChanged += ConsoleView_DataContextChanged;
            this.DataContext = consoleVM;

            // Exit closes the window through the application dispatcher, so the request does not
            // have to come from the UI thread.
            consoleVM.ExitRequested += ( _, __) => { Exit(); };
        }

        private void ConsoleView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the previous view model's Output keeps a console that is no longer
            // shown from scrolling this view. The cast requires Output to implement
            // INotifyCollectionChanged.
            if (Console != null)
            {
                ((INotifyCollectionChanged)Console.Output).CollectionChanged -= OutputChanged;
            }

            Console = this.DataContext as ConsoleVM;
            if (Console != null)
            {
                Console.SetDispatcher(this.Dispatcher);
                ((INotifyCollectionChanged)Console.Output).CollectionChanged += OutputChanged;
            }
        }
        
        private void OutputChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            scroller.ScrollToBottom();
        }

        private void Console_Loaded(object sender, RoutedEventArgs e)
        {
            inputBlock.Focus();
        }

        private void inputBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            IInputElement element = sender as IInputElement;
            if (element == null)
            {
                return;
            }

            // Focus is taken only when the element becomes visible; NewValue is a boxed bool, so
            // it is compared with object.Equals.
            if (!object.Equals(true, (e.NewValue)))
            {
                return;
            }

            element.Focus();
        }

        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                inputBlock.Focus();
            }
        }

        private void inputBlock_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            // Moves the caret to the end after the bound text is refreshed, so typing continues
            // after it.
            textBox.CaretIndex = textBox.Text.Length;
        }

        private void Exit()
        {
            Application.Current.Dispatcher.Invoke(() => Window.GetWindow(this).Close());
        }
    }
}
