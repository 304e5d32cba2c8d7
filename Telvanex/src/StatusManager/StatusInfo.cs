using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Telvanex.StatusManager
{
    /// <summary>
    /// A text entry of the status bar (position, pressure, current action...). Size is the width
    /// in pixels; 0 lets the text take what it needs.
    /// </summary>
    public class StatusInfo : IStatusInfo, INotifyPropertyChanged
    {
        private string text;
        private ComponentState state;
        private string statusReason;
        private int size;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Text { get => text; set => Set(ref text, value); }

        public ComponentState State { get => state; set => Set(ref state, value); }

        public string StatusReason { get => statusReason; set => Set(ref statusReason, value); }

        public int Size { get => size; set => Set(ref size, value); }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
