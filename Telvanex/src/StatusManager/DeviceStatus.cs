using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Telvanex.StatusManager
{
    /// <summary>
    /// Status of one device in the status bar: its state and its open messages. An error message
    /// puts the device into Faulted, or into Fatal when the program cannot run without it; resolving
    /// the last warning returns it to Running. A faulted device runs again only through its device step.
    /// </summary>
    public class DeviceStatus : IStatusMessageContainer, INotifyPropertyChanged
    {
        private readonly bool isFatalOnError;
        private ComponentState state = ComponentState.Waiting;

        public DeviceStatus(string deviceName, bool isFatalOnError = false)
        {
            DeviceName = deviceName;
            this.isFatalOnError = isFatalOnError;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string DeviceName { get; }

        public ObservableCollection<StatusMessage> Messages { get; } = new();

        public ComponentState State
        {
            get => state;
            set
            {
                state = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
            }
        }

        public void AddMessage(StatusMessage msg)
        {
            if (msg.MessageType == MessageType.Error && State != ComponentState.Fatal)
                State = isFatalOnError ? ComponentState.Fatal : ComponentState.Faulted;
            else if (msg.MessageType == MessageType.Warning && State == ComponentState.Running)
                State = ComponentState.Warning;

            EventHandler<EventArgs> closeHandler = null;
            closeHandler = (s, e) =>
            {
                msg.CloseRequested -= closeHandler;
                Dispatch(() =>
                {
                    Messages.Remove(msg);
                    if (msg.Resolved && State == ComponentState.Warning
                        && !Messages.Any(m => m.MessageType == MessageType.Error || m.MessageType == MessageType.Warning))
                        State = ComponentState.Running;
                });
            };
            msg.CloseRequested += closeHandler;
            Dispatch(() => Messages.Add(msg));
        }

        private static void Dispatch(Action a)
        {
            var d = Application.Current?.Dispatcher;
            if (d == null || d.CheckAccess())
                a();
            else
                d.BeginInvoke(a);
        }
    }
}
