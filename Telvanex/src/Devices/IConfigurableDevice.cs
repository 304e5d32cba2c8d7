/*
 * Declares driver setup from an XML node with an error callback, plus loading and binding of
 * settings.
 */
using System;
using System.Xml;

namespace Telvanex.Devices
{
    interface IConfigurableDevice
    {
        void ConfigureDriver(XmlNode node, Action<string> errorReporter);

        void LoadCurrentSettings();

        void BindSettings();
    }
}
