/*
 * Picks which background module assemblies to load for this device and whether to start a system
 * process. GetDllPath walks the fixed feature-to-module table and skips features the device does
 * not support. Supported modules that need an accepted EULA while none is recorded go into a
 * shared static dictionary instead of the returned map. GetWaitingForEulaModule only returns
 * entries after GetDllPath has run. IsLaunchSysProcess is a separate check driven by the
 * Background and Magnifier features.
 */
using System;
using System.Collections.Generic;
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.Logging;

namespace MIRIVO.Bg.BackgroundApp
{
    public static class FeatureConfig
    {

        private const string _mirivoBgNameSpace = "MIRIVO.Bg.";

        /// <summary>
        /// Each value is the module's short name; GetDllPath prefixes it with the namespace to form
        /// both the assembly name and the file name.
        /// </summary>
        private static Dictionary<FeatureName, string> _backgroundDllModule = new Dictionary<FeatureName, string>()
        {
            { FeatureName.Bios,  "BiosWmiEventHandler" },
            { FeatureName.NetworkBoost,  "NetworkBooster" },
            { FeatureName.PwrAc, "PerformanceControlACOnly" },
            { FeatureName.PwrAcDc, "PerformanceControlACDC"},
            { FeatureName.Background, "BackgroundSysHost" },
            { FeatureName.CommonHelper, "CommonHelper"},
            { FeatureName.Magnifier, "Magnifier"},
            { FeatureName.SmartCamera, "SmartCamera" },
            { FeatureName.Edna, "EdnaModule"},
            { FeatureName.UpdaterSoft, "Updater"}
        };

        /// <summary>
        /// Shared across calls and filled only by GetDllPath, which adds entries but never clears
        /// them.
        /// </summary>
        private static Dictionary<string, string> _waitingForApplyEulaDictionary = new Dictionary<string, string>();


        /// <summary>
        /// Returns the live dictionary, not a copy, so a caller's changes affect later readers.
        /// </summary>
        public static Dictionary<string, string> GetWaitingForEulaModule()
        {
            return _waitingForApplyEulaDictionary;
        }

        /// <summary>
        /// Builds the assembly-name to file-path map for supported features, e.g. NetworkBoost
        /// gives "MIRIVO.Bg.NetworkBooster" at "&lt;exe dir&gt;\MIRIVO.Bg.NetworkBooster.dll".
        /// </summary>
        public static Dictionary<string, string> GetDllPath()
        {
            var imports = new Dictionary<string, string>();

            // Modules are expected next to the executing assembly, and paths are joined with a
            // literal backslash.
            var currentDllPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            foreach (var item in _backgroundDllModule)
            {
                if (GetDeviceFeatureHelper.IsFeatureSupport(item.Key))
                {
                    // For example, a supported module that must have an accepted EULA while
                    // EulaApply is false is parked for later; once EulaApply is true, it lands in
                    // imports.
                    if(GetDeviceFeatureHelper.IsMustAppliedEula(item.Key) && !EulaStorageDataHelper.EulaApply)
                    {
                        _waitingForApplyEulaDictionary.Add(_mirivoBgNameSpace + item.Value, currentDllPath + @"\" + _mirivoBgNameSpace + item.Value + ".dll");

                    }
                    else
                    {
                        imports.Add(_mirivoBgNameSpace + item.Value, currentDllPath + @"\" + _mirivoBgNameSpace + item.Value + ".dll");
                    }
                }
            }

            return imports;
        }


        public static bool IsLaunchSysProcess()
        {
            try
            {
                // Either feature is enough; both checks run only until one returns true.
                if (GetDeviceFeatureHelper.IsFeatureSupport(FeatureName.Background) || GetDeviceFeatureHelper.IsFeatureSupport(FeatureName.Magnifier))
                {
                    BgLoggingHelper.Log($@"LaunchSysProcess for  {GetDeviceFeatureHelper.Ssid}", LoggingLevel.Verbose);
                    return true;
                }
                BgLoggingHelper.Log($@"No LaunchSysProcess for  {GetDeviceFeatureHelper.Ssid}", LoggingLevel.Verbose);
                return false;
            }
            catch (Exception ex)
            {
                // Any exception from the feature helpers is logged and treated as "do not launch".
                BgLoggingHelper.Log($@"{ex}", LoggingLevel.Exception);
                return false;
            }
        }
    }
}
