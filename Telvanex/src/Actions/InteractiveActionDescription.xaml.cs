/*
 * Holds the user control shown by InteractiveAction and the view model it is bound to.
 * InteractiveAction builds the view model from the button commands, the content and a warning
 * flag, and sets it as the control's DataContext. Of its properties only ShownCommands changes
 * after construction: ClearCommands sets it to null and raises PropertyChanged, so bound views
 * remove the buttons.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaktionslogik für InteractiveActionDescription.xaml
    /// </summary>
    public partial class InteractiveActionDescription : UserControl
    {
        public InteractiveActionDescription()
        {
            InitializeComponent();
        }      
    }

    /// <summary>
    /// Content and ShowWarning are fixed at construction, and only ShownCommands raises change
    /// notification.
    /// </summary>
    public class InteractiveActionDescriptionVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public InteractiveActionDescriptionVM(IEnumerable<CommandInfo> shownCommands, object content, bool showWarning)
        {
            ShownCommands = shownCommands;
            Content = content;
            ShowWarning = showWarning;
        }

        public IEnumerable<CommandInfo> ShownCommands { get; private set; }
        public object Content { get; }
        public bool ShowWarning { get; }

        /// <summary>
        /// Called once the prompt has been answered.
        /// </summary>
        public void ClearCommands()
        {
            ShownCommands = null;
            NotifyPropertyChanged(nameof(ShownCommands));
        }

        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Pairs a command with the content shown on its button.
        /// </summary>
        public class CommandInfo:INotifyPropertyChanged
        {
            public CommandInfo(ICommand command, object content)
            {
                Command = command;
                Content = content;
            }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public ICommand Command { get; }
            public object Content { get; }
        }
    }

   
}
