using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Cross.Logging;
using Newtonsoft.Json;

namespace MIRIVO.Cross.CommonLib.Device
{
    /// <summary>
    /// Tells which features this device has, from its system board's product id (the SSID) and the
    /// device table beside this assembly.
    /// </summary>
    public static class GetDeviceFeatureHelper
    {
        private class DeviceFeatureTable
        {
            /// <summary>
            /// The features of each SSID.
            /// </summary>
            public Dictionary<string, List<FeatureName>> Devices { get; set; } = new Dictionary<string, List<FeatureName>>();

            /// <summary>
            /// The features that wait until the licence agreement is accepted.
            /// </summary>
            public List<FeatureName> MustAppliedEula { get; set; } = new List<FeatureName>();
        }

        private static readonly Lazy<string> _ssid = new Lazy<string>(() => QueryWmi("Win32_BaseBoard", "Product")?.ToString());

        private static readonly Lazy<string> _featureByte = new Lazy<string>(() =>
        {
            object oemStrings = QueryWmi("Win32_ComputerSystem", "OEMStringArray");
            return oemStrings == null ? null : string.Join(",", (string[])oemStrings);
        });

        private static readonly Lazy<DeviceFeatureTable> _table = new Lazy<DeviceFeatureTable>(() =>
            JsonConvert.DeserializeObject<DeviceFeatureTable>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(GetDeviceFeatureHelper).Assembly.Location), "DeviceFeatureTable.json"))));

        /// <summary>
        /// The system board's product id, or null when it can't be read.
        /// </summary>
        public static string Ssid => _ssid.Value;

        /// <summary>
        /// The machine's OEM strings, joined, or null when they can't be read.
        /// </summary>
        public static string FeatureByte => _featureByte.Value;

        public static bool IsFeatureSupport(FeatureName feature)
        {
            return Ssid != null && _table.Value.Devices.TryGetValue(Ssid, out List<FeatureName> features) && features.Contains(feature);
        }

        public static bool IsMustAppliedEula(FeatureName feature)
        {
            return _table.Value.MustAppliedEula.Contains(feature);
        }

        /// <summary>
        /// Reads one property of the first instance of a WMI class; null when the query fails.
        /// </summary>
        private static object QueryWmi(string className, string propertyName)
        {
            try
            {
                ManagementScope targetScope = new ManagementScope(@"\\.\ROOT\CIMV2");
                targetScope.Connect();

                ObjectQuery query = new ObjectQuery($"SELECT {propertyName} FROM {className}");

                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(targetScope, query);

                foreach (ManagementObject amo in managementObjectSearcher.Get().OfType<ManagementObject>())
                {
                    return amo.Properties[propertyName].Value;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
            }

            return null;
        }
    }
}
