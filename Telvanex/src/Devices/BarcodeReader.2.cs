/*
 * Wraps a DS457 driver opened on the serial port named by the instrument layout. Init must run
 * first, because the enable, disable and await calls forward to the driver field, which stays null
 * until then.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Telvanex.Drivers;
using Telvanex.Shared;

namespace Telvanex.Devices
{
    /// <summary>
    /// Handles the Motorola Barcode Reader
    /// </summary>
    public class BarcodeReader : IDisposable
    {
        private DS457 driver;

        public void Init()
        {
            string port = InstrumentLayout.GetLayout().BarcodeReaderPort;

            driver = new DS457(port);
        }

        public void TryEnableReader()
        {
            driver.ScanEnable();
        }

        public void TryDisableReader()
        {
            driver.ScanDisable();
        }

        public IEnumerable<byte> AwaitBarcode(ManualResetEvent cancelWait)
        {
            return driver.AwaitBarcode(cancelWait);
        }

        public void Dispose()
        {
            // The null-conditional call lets Dispose run even when Init was never called.
            driver?.Dispose();
        }
    }
}
