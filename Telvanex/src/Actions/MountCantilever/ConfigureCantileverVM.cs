using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Xml;
using log4net;
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.Drivers;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// View model of <see cref="ConfigureCantileverDescription"/>: the probe is identified by its
    /// barcode or chosen from the bot's list of probe types. A scanned probe brings its data along:
    /// the barcode's further fields, the ion-ink preparation date of the settings and, for a
    /// version-1 barcode, the image the production database server holds at the barcode's server path.
    /// </summary>
    public class ConfigureCantileverVM : INotifyPropertyChanged
    {
        private static readonly ILog logger = LogFactory.GetLogger(typeof(ConfigureCantileverVM));
        private readonly Func<string, Bot.Cantilever> getCantilever;
        private readonly CantileverSettings cantileverSettings;
        private readonly PrintPropertiesStore printPropertiesStore;
        private readonly ProductionDatabaseAPICaller productionDatabaseCaller;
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
            this.cantileverSettings = cantileverSettings;
            this.printPropertiesStore = printPropertiesStore;
            this.productionDatabaseCaller = productionDatabaseCaller;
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
                    SetCantileverImage(null);
                    CantileverMetaProperties = new List<CantileverXmlNode>();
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

        public bool HasImage { get; private set; }

        public BitmapSource CantileverImage { get; private set; }

        public IEnumerable<CantileverXmlNode> CantileverMetaProperties { get; private set; } = new List<CantileverXmlNode>();

        /// <summary>
        /// Takes over the probe of a scanned barcode (lengths in µm). Only a version-1 barcode carries
        /// the length and width; a version-2 barcode leaves them unset, so the active probe keeps its
        /// own. Its manufacturing date is the ion-ink fill date of the following prints.
        /// </summary>
        public void OnBarcodeScanned(CantileverBarcodeV1 barcode)
        {
            HasError = false;
            bool hasGeometry = barcode.BarcodeDataVersion == "1";
            var meta = hasGeometry
                ? new[] { Node("Manufacturer", barcode.Manufacturer), Node("SpringConstant", barcode.SpringConstant, "N/m"),
                          Node("ResonanceAirFrequency", barcode.ResonanceAirFrequency, "Hz"), Node("ResonanceLiquidFrequency", barcode.ResonanceLiquidFrequency, "Hz"),
                          Node("QAir", barcode.QAir), Node("QLiquid", barcode.QLiquid) }
                : new[] { Node("WaferLongName", barcode.WaferLongName), Node("AperatureSize", barcode.AperatureSizeNanoMeters, "nm"),
                          Node("AdapterLOT", barcode.AdapterLOT), Node("ManufacturedDate", barcode.ManufacturedDate) };
            CantileverMetaProperties = meta.Append(Node("IoninkPreparationDate", cantileverSettings.IoninkPreparationDate)).ToList();
            if (!hasGeometry)
            {
                printPropertiesStore.IoninkFillDate = barcode.ManufacturedDate;
            }
            // A version-2 barcode names no server path; it only clears the image of an earlier scan.
            if (hasGeometry || HasImage)
            {
                LoadCantileverImage(hasGeometry ? barcode.ServerPath : null);
            }
            // Set last: it enables OK, and the step stores the image and data only if they are there by then.
            SelectedAfmCantilever = new AfmCantilever(hasGeometry ? Length.FromMicrometer(barcode.Length) : null,
                                                      hasGeometry ? Length.FromMicrometer(barcode.Width) : null,
                                                      barcode.CantileverName, barcode.IontipId, barcode.LanlefenSerialNumber.ToString());
            CurrentState = "Probe " + barcode.IontipId + " scanned.";
        }

        /// <summary>
        /// The probe's image from the production database server, at the barcode's server path; no
        /// path, no caller or a failing request leaves the probe without an image.
        /// </summary>
        private void LoadCantileverImage(string serverPath)
        {
            BitmapSource image = null;
            if (!string.IsNullOrEmpty(serverPath) && productionDatabaseCaller != null)
            {
                try
                {
                    var png = productionDatabaseCaller.GetFileAsync(serverPath).GetAwaiter().GetResult();
                    image = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    image.Freeze();
                }
                catch (Exception e)
                {
                    logger.Warn($"The probe image at '{serverPath}' could not be loaded.", e);
                }
            }
            SetCantileverImage(image);
        }

        private void SetCantileverImage(BitmapSource image)
        {
            CantileverImage = image;
            HasImage = image != null;
            Notify(nameof(CantileverImage));
            Notify(nameof(HasImage));
        }

        private static CantileverXmlNode Node(string name, object value, string unit = null)
        {
            var element = new XmlDocument().CreateElement(name);
            element.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (unit != null)
            {
                element.SetAttribute("Unit", unit);
            }
            return new CantileverXmlNode(element);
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
            /// <summary>
            /// A length or width not given stays null and is not listed.
            /// </summary>
            public AfmCantilever(Length? length, Length? width, string type, string iontipId, string serialNumber)
            {
                Length = length.HasValue ? new QuantifiedValueLength("Length", length.Value) : null;
                Width = width.HasValue ? new QuantifiedValueLength("Width", width.Value) : null;
                Type = new QuantifiedDisplayValue("Type", type);
                IontipID = new QuantifiedDisplayValue("Iontip ID", iontipId);
                LanlefenSerialNumber = new QuantifiedDisplayValue("Serial Number", serialNumber);
                AddRange(new QuantifiedValue[] { Type, IontipID, LanlefenSerialNumber, Length, Width }.Where(v => v != null));
            }

            public QuantifiedValueLength Length { get; }
            public QuantifiedValueLength Width { get; }
            public QuantifiedDisplayValue Type { get; }
            public QuantifiedDisplayValue IontipID { get; }
            public QuantifiedDisplayValue LanlefenSerialNumber { get; }
        }
    }
}
