using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.Drivers;
using Telvanex.Settings;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// View model of <see cref="ConfigureCantileverDescription"/>: the probe is identified by its
    /// barcode or chosen from the bot's list of probe types.
    /// </summary>
    public class ConfigureCantileverVM : INotifyPropertyChanged
    {
        private readonly Func<string, Bot.Cantilever> getCantilever;
        private bool hasError;
        private string currentState;
        private bool useBarcodeReader;
        private bool useManualInput;
        private string selectedCantileverName;
        private AfmCantilever selectedAfmCantilever;

        public ConfigureCantileverVM(BarcodeReader reader, bool isBarcodeReaderReady, Func<IEnumerable<string>> getCantileverList,
                                     Func<string, Bot.Cantilever> getCantilever, CantileverSettings cantileverSettings,
                                     PrintPropertiesStore printPropertiesStore, ProductionDatabaseAPICaller productionDatabaseCaller)
        {
            this.getCantilever = getCantilever;
            IsBarcodeReaderReady = isBarcodeReaderReady;
            CantileverNames = getCantileverList().ToList();
            ScanCmd = new Base.Commands.DelegateCmd(_ => ScanBarcodeRequest?.Invoke(true));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Asks the action to start (true) or stop (false) waiting for a barcode.
        /// </summary>
        public event Action<bool> ScanBarcodeRequest;

        /// <summary>
        /// Tells whether a probe is defined, so the action can go on.
        /// </summary>
        public event Action<bool> OkButtonAvailabilityAction;

        public bool IsBarcodeReaderReady { get; }

        public System.Windows.Input.ICommand ScanCmd { get; }

        public IList<string> CantileverNames { get; }

        public bool HasError
        {
            get { return hasError; }
            set { hasError = value; Notify(); }
        }

        public string CurrentState
        {
            get { return currentState; }
            set { currentState = value; Notify(); }
        }

        public bool UseBarcodeReader
        {
            get { return useBarcodeReader; }
            set
            {
                useBarcodeReader = value;
                Notify();
                if (value)
                {
                    UseManualInput = false;
                    ScanBarcodeRequest?.Invoke(true);
                }
            }
        }

        public bool UseManualInput
        {
            get { return useManualInput; }
            set
            {
                useManualInput = value;
                Notify();
                if (value)
                {
                    UseBarcodeReader = false;
                    ScanBarcodeRequest?.Invoke(false);
                }
            }
        }

        /// <summary>
        /// The probe type chosen by hand.
        /// </summary>
        public string SelectedCantileverName
        {
            get { return selectedCantileverName; }
            set
            {
                selectedCantileverName = value;
                Notify();
                if (value != null)
                {
                    Bot.Cantilever c = getCantilever(value);
                    SelectedAfmCantilever = new AfmCantilever(c.Length, c.Width, c.Type, "", c.SerialNumber ?? "");
                }
            }
        }

        public AfmCantilever SelectedAfmCantilever
        {
            get { return selectedAfmCantilever; }
            private set
            {
                selectedAfmCantilever = value;
                Notify();
                OkButtonAvailabilityAction?.Invoke(value != null);
            }
        }

        public bool HasImage => CantileverImage != null;

        public BitmapSource CantileverImage { get; private set; }

        public IEnumerable<CantileverXmlNode> CantileverMetaProperties { get; private set; } = new List<CantileverXmlNode>();

        /// <summary>
        /// Takes over the probe of a scanned barcode (lengths in µm).
        /// </summary>
        public void OnBarcodeScanned(CantileverBarcodeV1 barcode)
        {
            HasError = false;
            SelectedAfmCantilever = new AfmCantilever(Length.FromMicrometer(barcode.Length), Length.FromMicrometer(barcode.Width),
                                                      barcode.CantileverName, barcode.IontipId, barcode.LanlefenSerialNumber.ToString());
            CurrentState = "Probe " + barcode.IontipId + " scanned.";
        }

        private void Notify([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The values of a probe, listed for the view and the stored probe data.
        /// </summary>
        public class AfmCantilever : List<QuantifiedValue>
        {
            public AfmCantilever(Length length, Length width, string type, string iontipId, string serialNumber)
            {
                Length = new QuantifiedValueLength("Length", length);
                Width = new QuantifiedValueLength("Width", width);
                Type = new QuantifiedDisplayValue("Type", type);
                IontipID = new QuantifiedDisplayValue("Iontip ID", iontipId);
                LanlefenSerialNumber = new QuantifiedDisplayValue("Serial Number", serialNumber);
                AddRange(new QuantifiedValue[] { Type, IontipID, LanlefenSerialNumber, Length, Width });
            }

            public QuantifiedValueLength Length { get; }
            public QuantifiedValueLength Width { get; }
            public QuantifiedDisplayValue Type { get; }
            public QuantifiedDisplayValue IontipID { get; }
            public QuantifiedDisplayValue LanlefenSerialNumber { get; }
        }
    }
}
