/*
 * Wraps a DS457 scanner driver opened on the serial port named in the instrument layout. Init must
 * run before enabling, disabling or awaiting a barcode, and Dispose releases the driver.
 */
using Telvanex.Drivers;
using Telvanex.Shared;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Telvanex.Devices
{
  public class BarcodeReader : IDisposable
  {
    private DS457 driver;

    public void Init()
    {
      InstrumentLayout layout = InstrumentLayout.GetLayout();
      string comPort = layout.BarcodeReaderPort;
      driver = new DS457(comPort);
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
      // The null-conditional call makes disposing before Init a no-op.
      driver?.Dispose();
    }
  }
}
