using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Telvanex.Shared
{
    /// <summary>
    /// Finds driver types by namespace through TypeHelper and creates them with Activator, so every
    /// driver type needs a public parameterless constructor.
    /// </summary>
    public static class DllLoader
    {
        private const string DriverNamespace = "Telvanex.Drivers";

        /// <summary>
        /// Loads the driver assembly from the preset directory
        /// </summary>
        /// <typeparam name="T">the driver's main type</typeparam>
        /// <returns>the driver object</returns>
        /// <exception cref="InvalidOperationException">thrown if no driver was found</exception>
        /// <remarks>the method searches for a type <code>T</code> in the namespace <code>Telvanex.Drivers</code>, and uses a public parameterless constructor to instantiate the driver.</remarks>
        public static T LoadDriver<T>() where T : IDriver
        {
            // The same string is passed for both namespace arguments, so whatever each one
            // restricts, both are Telvanex.Drivers.
            var driverType = TypeHelper.FindSingleTypeImplementing<T>(DriverNamespace, DriverNamespace);
            if (driverType == null)
            {
                throw new InvalidOperationException($"No driver found which implements {typeof(T)}");
            }

            return (T) Activator.CreateInstance(driverType);
        }

        /// <summary>
        /// Attempts to load the driver assembly from the preset directory
        /// </summary>
        /// <typeparam name="T">the driver's main type</typeparam>
        /// <param name="driver">the driver object. Will be null if the method returns false</param>
        /// <returns>returns true, if the method succeeded, or false, if not</returns>
        /// <remarks>the method searches for a type <code>T</code> in the namespace <code>Telvanex.Drivers</code>, and uses a public parameterless constructor to instantiate the driver.</remarks>
        public static bool TryLoadDriver<T>(out T driver) where T : IDriver
        {
            var driverType = TypeHelper.FindSingleTypeImplementing<T>(DriverNamespace, DriverNamespace);
            if (driverType == null)
            {
                driver = default(T);
                return false;
            }

            driver = (T) Activator.CreateInstance(driverType);
            return true;
        }

        /// <summary>
        /// Creates one instance of every matching type; if there are none, it falls back to
        /// LoadDriver, which throws instead of returning an empty list.
        /// </summary>
        public static IList<T> LoadDrivers<T>() where T : IDriver
        {
            IList<T> drivers = new List<T>();
            foreach (var driverType in TypeHelper.FindTypesImplementing<T>(DriverNamespace, DriverNamespace))
            {
                drivers.Add((T)Activator.CreateInstance(driverType));
            }

            if (!drivers.Any())
                drivers.Add(LoadDriver<T>());
            return drivers;
        }

        /// <summary>
        /// An enumerator, when one exists, takes precedence over a directly implemented driver; the
        /// single driver is used only when there is no enumerator or it detects no devices.
        /// </summary>
        public static IList<T> LoadIConnectableDrivers<T>() where T : IConnectableDriver
        {
            //search for IDeviceEnumerator
            var enumeratorType = TypeHelper.FindSingleTypeImplementing<IDeviceEnumerator<T>>(DriverNamespace, DriverNamespace);
            if (enumeratorType == null)
            {
                // Throws InvalidOperationException through LoadDriver when there is neither an
                // enumerator nor a driver.
                return new[] { LoadDriver<T>() };
            }

            IList<T> devices = ((IDeviceEnumerator<T>)Activator.CreateInstance(enumeratorType)).DetectDevices();
            if (!devices.Any())
            {
                return new[] { LoadDriver<T>() };
            }

            return devices;
        }

        /// <summary>
        /// Gathers devices from every enumerator in the order they were found; if all of them come
        /// up empty, a single directly loaded driver is used, and that throws if there is none.
        /// </summary>
        public static IList<T> LoadIConnectableDriversFromMultipleEnumerators<T>() where T : IConnectableDriver
        {
            //search for IDeviceEnumerators
            var enumeratorTypes = TypeHelper.FindTypesImplementing<IDeviceEnumerator<T>>(DriverNamespace, DriverNamespace);
            if (enumeratorTypes == null)
            {
                return new[] { LoadDriver<T>() };
            }

            IList<T> devices = new List<T>();
            foreach (var enumeratorType in enumeratorTypes)
            {
                var detected = ((IDeviceEnumerator<T>)Activator.CreateInstance(enumeratorType)).DetectDevices();
                foreach (var device in detected)
                {
                    devices.Add(device);
                }
            }

            if (!devices.Any())
            {
                devices.Add(LoadDriver<T>());
            }

            return devices;
        }

        /// <summary>
        /// Unlike LoadIConnectableDrivers, this reports failure by returning false with drivers
        /// null instead of throwing.
        /// </summary>
        public static bool TryLoadDrivers<T>(out IList<T> drivers) where T : IConnectableDriver
        {
            //search for IDeviceEnumerator
            var enumeratorType = TypeHelper.FindSingleTypeImplementing<IDeviceEnumerator<T>>(DriverNamespace, DriverNamespace);
            if (enumeratorType != null)
            {
                var deviceEnumerator = (IDeviceEnumerator<T>)Activator.CreateInstance(enumeratorType);
                drivers = deviceEnumerator.DetectDevices();

                // An empty detection result is not returned; it falls through to the single-driver
                // search.
                if (drivers.Count > 0)
                {
                    return true;
                }
            }

            //search for IDevice
            T singleDriver;
            if (TryLoadDriver(out singleDriver))
            {
                drivers = new[] { singleDriver };
                return true;
            }

            drivers = null;
            return false;
        }

        private static readonly object resourceLock = new object();

        /// <summary>
        /// Expects each driver assembly to contain Resources/Style.xaml, since LoadComponent fails
        /// without it. Calling this twice for the same driver merges the dictionary twice.
        /// </summary>
        public static void LoadXamlResources(IDriver driver)
        {
            var resDic = (ResourceDictionary)Application.LoadComponent(
            new Uri(driver.GetType().Assembly.GetName().Name +
            ";component/Resources/Style.xaml", UriKind.Relative));

            // The lock only serialises callers of this method; other code touching
            // MergedDictionaries does not take it.
            lock (resourceLock)
            {
                Application.Current.Resources.MergedDictionaries.Add(resDic);
            }
        }
    }

    /// <summary>
    /// Carries the driver's name alongside the message so handlers can report which driver failed.
    /// </summary>
    public class DriverException : Exception
    {
        public DriverException(string message, string driverName) : base(message)
        {
            this.DriverName = driverName;
        }

        public DriverException(string message, string driverName, Exception innerException) : base(message, innerException)
        {
            this.DriverName = driverName;
        }

        public string DriverName { get; }
    }
}
