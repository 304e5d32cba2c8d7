using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Telvanex.DataManager;
using Telvanex.ProjectViewer;
using Telvanex.Shared;

namespace Telvanex.Tools
{
    /// <summary>
    /// Results of the data manager, newest first, for the media bar. The list follows the data
    /// manager only while the bar is active.
    /// </summary>
    public class DataManagerBarVM : INotifyPropertyChanged
    {
        private readonly DataManager.DataManager dataManager;
        private ICantileverProperties cantileverProperties;

        public DataManagerBarVM(DataManager.DataManager dataManager)
        {
            this.dataManager = dataManager;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<IResult> Results { get; } = new ObservableCollection<IResult>();

        /// <summary>Cantilever the results are shown with (e.g. for work of adhesion).</summary>
        public ICantileverProperties CantileverProperties
        {
            get => cantileverProperties;
            set { cantileverProperties = value; NotifyPropertyChanged(); }
        }

        public void Activate()
        {
            dataManager.ResultsChanged += DataManager_ResultsChanged;
            Reload();
        }

        public void Deactivate()
        {
            dataManager.ResultsChanged -= DataManager_ResultsChanged;
        }

        private void Reload()
        {
            Results.Clear();
            // The store lists its results newest first, as new ones are inserted in front.
            foreach (var result in dataManager.GetAllResultsXml())
                Results.Add(result);
        }

        private void DataManager_ResultsChanged(object sender, ResultDataChangedEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (e.Action == DataChangedAction.Add)
                {
                    foreach (int id in e.ChangedElements)
                        Results.Insert(0, dataManager.GetResultXml(id));
                }
                else
                {
                    Reload();
                }
            });
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
