/*
 * View model that gives the view the force spectroscopy settings and the latest spectroscopy
 * result. The constructor registers OnResultReceived as the command's result callback. Each
 * incoming result replaces the stored one, enables or disables the store command, and raises
 * change notifications. ClearResult follows the same path with null. The store command hands the
 * current result to the callback the owner supplied.
 */
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.ProjectViewer;
using Telvanex.Shared;
using Telvanex.Shared.Spectroscopy;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Telvanex.Tools
{
    public class SpectroscopyControlVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public QuantifiedSpectroscopy SpectroscopySettings { get; }
        public AfmCmd SpecCmd { get; }
        public ICantileverProperties CantileverProperties { get; }

        public SpectroscopyControlVM(ICantileverProperties cantilverProperties, AfmCmd specCmd, IEnumerable<ISpectroscopyBuilder> bx, Action<IResult> storeResult)
        {
            CantileverProperties = cantilverProperties;
            // Each builder is paired with its own fresh default configuration, so the two
            // sequences have the same length.
            SpectroscopySettings = new QuantifiedSpectroscopy("Force Spectroscopy", bx, bx.Select(_ => new SpectroscopyConfiguration()), true, true);
            SpecCmd = specCmd;
            SpecCmd.SetResultCallback(OnResultReceived);
            // The command runs on the UI dispatcher, and OnResultReceived enables it only while a
            // non-null result is held.
            StoreResultCommand = new ManualDelegateCommand(_ => { storeResult(this.Result!); }, Application.Current.Dispatcher);
        }

        public bool HasResult { get; private set; }
        public IResult? Result { get; private set; }

        public ManualDelegateCommand StoreResultCommand { get; }

        public void ClearResult()
        {
            OnResultReceived(null);
        }

        private void OnResultReceived(IResult? r)
        {
            this.Result = r;
            // HasResult is set before either notification, so listeners reading it see the new
            // state.
            HasResult = r is not null;

            if (HasResult)
            {
                StoreResultCommand.Enable();
            }
            else
            {
                StoreResultCommand.Disable();
            }

            OnChanged(nameof(HasResult));
            OnChanged(nameof(Result));
        }

        private void OnChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
