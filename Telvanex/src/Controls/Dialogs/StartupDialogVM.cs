/*
 * Shows startup progress by watching the collection of devices still initializing and treating
 * each drop in its count as progress. Both buttons are hidden and disabled, so the dialog closes
 * itself only once the collection is empty.
 */
using Telvanex.Initialization;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Telvanex.Controls.Dialogs
{
    // ViewModel for the StartupDialog.
    // The corresponding UserControl is defined in StartupDialog.xaml.

    public class StartupDialogVM : INotifyPropertyChanged, IModalContentManager
    {
        /// <summary>
        /// Count taken at construction; later counts are measured against it.
        /// </summary>
        private readonly int deviceCount;
        private double percentage;

        public event Action<bool>? CloseRequested;
        public event PropertyChangedEventHandler? PropertyChanged;

        public StartupDialogVM(InitializationManager m)
        {
            this.InitializingDevices = m.InitializingDevices;
            InitializingDevices.CollectionChanged += CollectionChanged;
            deviceCount = InitializingDevices.Count;
            // With nothing left to initialize no change would ever arrive, so progress is 100 now.
            if (deviceCount == 0)
                UpdateProgress(InitializingDevices);
        }

        public double Percentage
        {
            get => percentage;
            private set
            {
                percentage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Percentage)));
            }
        }

        public ObservableCollection<string> InitializingDevices { get; }

        // Interface methods below.

        public bool ShowModalDialogTrue { get; } = false;
        public bool ShowModalDialogFalse { get; } = false;
        public bool IsModalDialogTrueEnabled { get; } = false;
        public bool IsModalDialogFalseEnabled { get; } = false;
        public bool IsModalDialogTrueDefault { get; } = false;
        public string? ContentForModalDialogTrue => "OK";
        public string? ContentForModalDialogFalse => "Cancel";

        /// <summary>
        /// Unsubscribes so later collection changes no longer update this dialog.
        /// </summary>
        public void ModalDialogCancelled()
        {
            InitializingDevices.CollectionChanged -= CollectionChanged;
        }

        private void CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateProgress((ObservableCollection<string>)sender!);
        }

        /// <summary>
        /// Example: with 4 devices at the start and 1 left, the progress is (4 - 1) / 4 * 100 = 75.
        /// On an empty list it unsubscribes and sets 100 at once. It then raises
        /// CloseRequested(true) from a thread-pool thread after a 300 ms pause, so handlers run off
        /// the UI thread.
        /// </summary>
        private void UpdateProgress(ObservableCollection<string> list)
        {
            int count = list.Count;
            if (count == 0)
            {
                list.CollectionChanged -= CollectionChanged;
                System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                    // We give some time to the user to read the text
                    System.Threading.Thread.Sleep(300);
                    CloseRequested?.Invoke(true);
                });
                Percentage = 100;
            } else
            {
                Percentage = ((double)(deviceCount - count) / deviceCount) * 100;
            }
        }
    }
}
