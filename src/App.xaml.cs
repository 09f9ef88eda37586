/*
 * Runs a single-instance background WPF process that links to an app service over an encrypted
 * channel, loads feature modules from DLLs and forwards system events to them. Startup does
 * several things in order. It claims a named mutex, records the driver version and admin state,
 * and requires an SSID. It connects with up to three attempts, then subscribes to session, power,
 * network, exit and modern-standby notifications. Last, it loads modules and may start a
 * system-level sibling process. Incoming requests are decrypted and dispatched by name through
 * _requestMap. The session, power, network and standby handlers all go through ExecuteFunction,
 * which calls the matching method on every loaded module. The exit paths go through
 * ProcessExitJobs. _assemblyTable is shared across threads under _lockAssemblyTable.
 */
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.CommonLib.BackgroundSysPipe;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.AppData.AllModulesSharing;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.CommonLib.HPA;
using MIRIVO.Cross.Logging;

using Microsoft.Win32;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Windows.ApplicationModel.AppService;
using Windows.Storage;

using AppService = Windows.ApplicationModel.AppService;

namespace MIRIVO.Bg.BackgroundApp
{
    public partial class App : Application
    {
        /// <summary>
        /// Native registration for suspend and resume notifications. The returned handle is stored
        /// in _hPowerNotify and is the only way to unregister later.
        /// </summary>
        [DllImport("User32", SetLastError = true, CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterSuspendResumeNotification(ref DeviceNotifySubscribeParameters hRecipient, uint flags);

        /// <summary>
        /// Releases a registration made by RegisterSuspendResumeNotification. ProcessExitJobs calls
        /// it once and then zeroes the handle.
        /// </summary>
        [DllImport("User32", SetLastError = true, CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr UnregisterSuspendResumeNotification(IntPtr hPowerNotify);

        /// <summary>
        /// Last status returned by EstablishConnection. It is written under _lockConnectionResult
        /// and read by the retry loop in Application_Startup.
        /// </summary>
        private AppServiceConnectionStatus _connectionResult = AppServiceConnectionStatus.Unknown;

        public App()
        {
        }

        /// <summary>
        /// Compared case-insensitively against each system driver's Caption in QueryRealtekDriver.
        /// </summary>
        private const string RealtekNetworkDriverCaption = @"Realtek LightWeight Filter (NDIS6.40)";
        private CrossModulesObserver _observer;
        private const double _2pi = 2.0 * Math.PI;
        /// <summary>
        /// Radians per character step, 2π/256 ≈ 0.02454, used by GetKeyData to turn each stored
        /// double back into a character code.
        /// </summary>
        private const double _ascii2Deg = _2pi / 256.0;
        /// <summary>
        /// App service name passed to EstablishConnection.
        /// </summary>
        private const string _appServiceName = "DalteRexBackgroundService";

        private static string _processExistString = "MirivoBgExist";
        /// <summary>
        /// Named mutex created with a request for initial ownership when App's statics are first
        /// touched. If another process already holds it, ownership is not granted, and the check in
        /// Application_Startup stops this instance.
        /// </summary>
        private static Mutex _backgroundProcessExistMutex = new Mutex(true, _processExistString);

        /// <summary>
        /// Single shared connection used for the request handler, for module EntryInfo and for the
        /// EULA reply.
        /// </summary>
        private static EncryptServiceConnection _encryptConnection = EncryptServiceConnection.GetInstance();

        /// <summary>
        /// Loaded modules keyed by namespace. It is created lazily in LoadDlls and read by
        /// ExecuteFunction, with _lockAssemblyTable guarding both.
        /// </summary>
        private static Dictionary<string, IBackgroundProject> _assemblyTable = null;
        private static readonly Object _lockConnectionResult = new();
        private static readonly Object _lockAssemblyTable = new();

        /// <summary>
        /// Cached key strings filled on first use by GetPrivateKey and GetPublicKey. An empty
        /// string means not loaded yet.
        /// </summary>
        private static string _privateKey = string.Empty;
        private static string _publicKey = string.Empty;

        /// <summary>
        /// Maps a decrypted command name to its handler. Names missing from this map are ignored by
        /// ReceivedRequestHandler without a reply.
        /// </summary>
        private static readonly Dictionary<string, Action<AppServiceRequestReceivedEventArgs, string>> _requestMap = new()
        {
            { "Eula.Apply", new(EulaAppliedCmd) },
            { "General.ShutDownBackgroundProcess", new(ShutdownCmd) }
        };

        /// <summary>
        /// Returns the product version of the file behind the driver whose Caption matches the
        /// constant above, or an empty string. WMI failures, a null Caption (ToString throws) and
        /// unreadable version info all end up in the catches and yield an empty string.
        /// </summary>
        private string QueryRealtekDriver()
        {
            string exePathName = string.Empty;

            try
            {
                // Connects to the local machine's default CIMV2 namespace, where
                // Win32_SystemDriver lives.
                ManagementScope targetScope = new ManagementScope(@"\\.\ROOT\CIMV2");
                targetScope.Connect();

                ObjectQuery query = new ObjectQuery(
                  "SELECT Caption, " +
                  "PathName " +
                  "FROM Win32_SystemDriver"
                  );

                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(targetScope, query);

                // Stops at the first matching driver, so only one path is ever used.
                foreach (ManagementObject amo in managementObjectSearcher.Get().OfType<ManagementObject>())
                {
                    if (amo.Properties["Caption"].Value.ToString().Equals(RealtekNetworkDriverCaption, StringComparison.OrdinalIgnoreCase))
                    {
                        exePathName = amo.Properties["PathName"].Value.ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                 BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
           }

            try
            {
                // The empty string marks "no driver found", so the version lookup is skipped.
                if (exePathName != string.Empty)
                {
                    var fvi = FileVersionInfo.GetVersionInfo(exePathName);
                    string str = fvi.ProductVersion;
                    BgLoggingHelper.Log("realtek driver version: " + str, LoggingLevel.Info);
                    return str;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
            }

            return string.Empty;
        }

        /// <summary>
        /// Reports whether the current token carries the well-known built-in Administrators SID
        /// S-1-5-32-544 as a claim value. A failure logs and returns true, so the result defaults
        /// to admin rather than blocking startup.
        /// </summary>
        private bool IsUserInAdministratorGroup()
        {
            try
            {   
               var identity = WindowsIdentity.GetCurrent();
                if (identity != null)
                {
                    List<Claim> claims = new List<Claim>(new WindowsPrincipal(identity).UserClaims);
                    // Contains matches any claim whose value includes the SID text, not only exact
                    // matches.
                    if (claims.Find(p => p.Value.Contains(@"S-1-5-32-544")) != null)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Verbose);
                return true; // default continue 
            }           
        }

        /// <summary>
        /// Startup steps run in a fixed order, and any step can end the process early through
        /// Shutdown. Any exception not handled inside reaches the outer catch and also shuts down.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
                {
                    try
                    {
                        // Registered first so that a crash in any later step still runs
                        // ProcessExitJobs.
                        AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;
        
           
        
           
        
                // A zero timeout makes this a non-blocking test. It returns false at once when
                // another process owns the mutex, so a second copy exits here before touching
                // drivers, connections or modules.
                if (!_backgroundProcessExistMutex.WaitOne(TimeSpan.Zero, true))
                        {
                            App.Current.Shutdown();
                            return;
                        }
            
           
            
                // get and set driver version
                NetworkBoosterStorageDataHelper.DriverVer = QueryRealtekDriver();

                // The result is stored for other modules before the sanity check, so it is
                // recorded even if startup stops there.
                bool bIsAdmin = IsUserInAdministratorGroup();
                NetworkBoosterStorageDataHelper.AdminUser = bIsAdmin;

                BgLoggingHelper.Log($"AdminUser: {bIsAdmin}", LoggingLevel.Info);
            
                // Without a readable SSID the process does not continue.
                if (SysInfoSanityCheck() != true)
                        {
                            App.Current.Shutdown();
                            return;
                        }

               // Tries the connection at most three times with no delay. For example, if every
               // attempt fails, retry_count reaches 3 and the app shuts down. If the second
               // attempt succeeds, the loop exits with retry_count 2 and startup continues.
               int retry_count = 0;
               do
               {
                     lock (_lockConnectionResult)
                     {
                         _connectionResult = _encryptConnection.EstablishConnection(_appServiceName);
                     }

                    retry_count++;
                } while (_connectionResult != AppServiceConnectionStatus.Success && retry_count < 3);

                if (retry_count >= 3)
                {
                    // Success on the third attempt also leaves retry_count at 3, so the status is
                    // checked again before shutting down.
                    if (_connectionResult != AppServiceConnectionStatus.Success)
                    {
                         App.Current.Shutdown();
                         return;
                    }
                }

                // Added only after a connection exists. Requests are decrypted with GetPrivateKey,
                // which loads the key on first use.
                _encryptConnection.AddRequestHandler(ReceivedRequestHandler);
            
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
                NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
                AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
                SystemEvents.SessionEnding += SystemEvents_SessionEnding;

                // With DEVICE_NOTIFY_CALLBACK, notifications arrive through the callback in
                // _deviceNotifyParms, not as window messages. The handle is kept so
                // ProcessExitJobs can unregister it.
                _hPowerNotify = RegisterSuspendResumeNotification(ref _deviceNotifyParms, DEVICE_NOTIFY_CALLBACK);

                // Subscribed before modules load so that a full-trust-process death reported
                // during loading is still handled.
                _observer = CrossModulesObserver.GetInstance();
                _observer.Subscribe(ObserverEventHandler);
                    // Loads the modules that do not wait for EULA. The rest are loaded later by
                    // EulaAppliedCmd.
                    LoadDlls(FeatureConfig.GetDllPath());

                if (FeatureConfig.IsLaunchSysProcess())
                {
                    LaunchBackgroundSys();
                    SysPipeClientBackgroundApp.Initialize();
                }

                try
                {
                    // Analytics failure is logged but does not stop startup, unlike the earlier
                    // steps.
                    HpaHelper.InitAnalyticsSession(HpaHelper.ProcessType.HasDalteRexBg);
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
                }

                EstablishedAppDataHelper.EstablishAppData();

            }
            catch
            {
                // Shutdown itself can fail here, so the failure is only logged.
                try
                {
                    App.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
                }
            }
        }

        /// <summary>
        /// Reacts only to FullTrustProcessDied. It sets IsFullTrustDead in the shared storage
        /// object and signals that app data changed so other processes can read it. Then it shuts
        /// this process down.
        /// </summary>
        private void ObserverEventHandler(CrossModulesObserver.CrossModulesObserverEvent eventId)
        {
            try
            {
                if (eventId == CrossModulesObserver.CrossModulesObserverEvent.FullTrustProcessDied)
                {
                    BgLoggingHelper.Log("bg relaunch start", LoggingLevel.Info);

                    AllModulesSharingDataStructure flags = AllModulesSharingStorageObjectHelper.GetStorageInfo();
                    flags.IsFullTrustDead = true;
                    AllModulesSharingStorageObjectHelper.SetStorageInfo(flags);

                    ApplicationData.Current.SignalDataChanged();
                    // Invoke marshals Shutdown onto the UI thread and blocks until it runs. The
                    // "end" log line therefore follows the shutdown request.
                    App.Current.Dispatcher.Invoke(App.Current.Shutdown);

                    BgLoggingHelper.Log("bg relaunch end", LoggingLevel.Info);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"{ex}", LoggingLevel.Critical);
            }
        }

        /// <summary>
        /// Logs the exception and runs the normal cleanup. This handler does not stop the runtime
        /// from ending the process afterwards.
        /// </summary>
        private void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                BgLoggingHelper.Log($"UnhandledExceptionTrapper {e.ExceptionObject}", LoggingLevel.Info);
            
                ProcessExitJobs();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Cleanup also runs on a normal WPF exit. ProcessExitJobs can therefore run more than once
        /// across the different exit paths.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            BgLoggingHelper.Log($"Application_Exit", LoggingLevel.Info);
            ProcessExitJobs();
        }

        /// <summary>
        /// Returns true only when the device SSID is non-null and non-empty. The feature string is
        /// only logged, and any exception (for example, a null feature string making the foreach
        /// throw) yields false.
        /// </summary>
        private bool SysInfoSanityCheck() {
            bool bRet = false;

            try
            {
                // Read ssid
                string ssid = GetDeviceFeatureHelper.Ssid;
                BgLoggingHelper.Log($"GetDllPath SSID => {ssid}", LoggingLevel.Info);

                string featureByte = GetDeviceFeatureHelper.FeatureByte;
                string String_featureByte = string.Empty;

                // Copies the feature string character by character purely for the log line.
                foreach (char ch in featureByte)
                    String_featureByte += ch.ToString();

                BgLoggingHelper.Log($"GetDllPath Feature byte => {String_featureByte}", LoggingLevel.Info);

                if ((ssid == null) || (ssid == string.Empty))
                    bRet = false;
                else
                    bRet = true;
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Info);
            }

            return bRet;
        }

        /// <summary>
        /// Starts the sibling system process through the launcher helper. The path is derived from
        /// this assembly's folder. For example, "C:\A\Win32Process\bin" is cut at "\Win32Process"
        /// to give "C:\A", and then "\SysWin32Process\MIRIVO.Bg.BackgroundSys.exe" is appended.
        /// </summary>
        private static void LaunchBackgroundSys()
        {
            try
            {
                string str = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // If the folder has no "\Win32Process" part, LastIndexOf returns -1 and Substring
                // throws. The catch below logs that and no process is launched.
                string wholePath = str.Substring(0, str.LastIndexOf(@"\Win32Process")) + @"\SysWin32Process\MIRIVO.Bg.BackgroundSys.exe";

                BgLoggingHelper.Log("wholePath=" + wholePath, LoggingLevel.Info);

                // The async call runs inside Task.Run, so its continuation runs on the thread
                // pool. Blocking on .Result here then does not wait on the calling thread's own
                // dispatcher.
                var createProcessResult = Task.Run(async () =>
                {
                    return await Hp.Bridge.Client.SDKs.LauncherSDK.LauncherHelper.CreateProcessAsSystem(wholePath, false);
                }).Result;

                _ = createProcessResult.Result.LaunchedPid;
                // Logs the RPC status in hexadecimal, for example 5 as "5h".
                BgLoggingHelper.Log(string.Format("Rpc Client result = {0:X}h", createProcessResult.RpcClientResult.Status), LoggingLevel.Info);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Critical);
            }
        }

        /// <summary>
        /// Shared cleanup for every exit path. It ends analytics, removes the request handler and
        /// all event subscriptions, unregisters the standby callback, tells every module it is
        /// terminated, and queues Shutdown. Each repeat call sends BOProcessTerminated to the
        /// modules again. Removing handlers that are already gone does nothing.
        /// </summary>
        private static void ProcessExitJobs()
        {
            try
            {
                BgLoggingHelper.Log($"ProcessExitJobs",
                                    LoggingLevel.Info);

                HpaHelper.EndAnalyticsSession();

                _encryptConnection.RemoveRequestHandler(ReceivedRequestHandler);

                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                // A new delegate for the same static method compares equal, so this removes the
                // one added at startup.
                AppDomain.CurrentDomain.ProcessExit -= new EventHandler(CurrentDomain_ProcessExit);
                SystemEvents.SessionEnding -= SystemEvents_SessionEnding;

                // Unregistered only once, because the handle is zeroed afterwards and later calls
                // skip this block.
                if (_hPowerNotify != IntPtr.Zero)
                {
                    UnregisterSuspendResumeNotification(_hPowerNotify);
                    _hPowerNotify = IntPtr.Zero;
                }

                ExecuteFunction(EventEnum.BOProcessTerminated);

                // BeginInvoke queues Shutdown on the UI thread without waiting. This lets the
                // method be called from system-event, dispatcher or callback threads.
                App.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        App.Current.Shutdown();
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads an embedded JSON array of doubles and turns each value into a character by
        /// dividing by _ascii2Deg and rounding. For example, π / 0.02454 = 128, and adding 0.5 and
        /// truncating gives character code 128. A missing resource (null stream makes StreamReader
        /// throw) or bad JSON returns an empty string.
        /// </summary>
        private static string GetKeyData(string jsonFileName)
        {
            try
            {
                // Load json from embedded resource
                var assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(jsonFileName))
                using (var reader = new StreamReader(stream))
                {
                    string json = reader.ReadToEnd();
                    List<double> key = JsonConvert.DeserializeObject<List<double>>(json);

                    char[] char_array = new char[key.Count];
                    int i = 0;
                    foreach (double d in key)
                    {
                        // The array starts zeroed, so += stores the converted code. The cast
                        // truncates, and the + 0.5 turns truncation into rounding to the nearest
                        // code.
                        char_array[i] += (char)(d / _ascii2Deg + 0.5);
                        i++;
                    }

                    return new string(char_array);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Lazy cache. A failed load leaves the field empty, so the next call tries the resource
        /// again.
        /// </summary>
        private static string GetPrivateKey()
        {
            if (_privateKey == string.Empty)
            {
                _privateKey = GetKeyData(@"MIRIVO.Bg.BackgroundApp.JSON.Data2.json");
            }

            return _privateKey;
        }

        /// <summary>
        /// Same lazy caching as GetPrivateKey, for the other embedded resource.
        /// </summary>
        private static string GetPublicKey()
        {
            if (_publicKey == string.Empty)
            {
                _publicKey = GetKeyData(@"MIRIVO.Bg.BackgroundApp.JSON.Data1.json");
            }

            return _publicKey;
        }

        private static void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            BgLoggingHelper.Log($"SystemEvents_SessionEnding",
                              LoggingLevel.Info);
            ProcessExitJobs();
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            BgLoggingHelper.Log($"CurrentDomain_ProcessExit",
                              LoggingLevel.Info);

            ProcessExitJobs();
        }

        /// <summary>
        /// Decrypts each incoming message into a key and value with the private key, and runs the
        /// mapped handler. Unknown keys get no reply. Decryption or handler failures are logged
        /// with whatever key and value were decoded before the failure.
        /// </summary>
        public static void ReceivedRequestHandler(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            string key = string.Empty;
            string value = string.Empty;

            try
            {
                var decryptedKeyValue = CryptographyHelper.DecryptCommand(args.Request.Message, GetPrivateKey());
                key = decryptedKeyValue.Key;
                value = decryptedKeyValue.Value;

                if (_requestMap.ContainsKey(key))
                {
                    BgLoggingHelper.Log("Received message '" + key + "' with value '" + value + "'",
                                      LoggingLevel.Verbose);
                    _requestMap[key]?.Invoke(args, value);
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"Program.ReceivedRequestHandler() message '{key}' with value '{value}' got exception {ex}",
                                  LoggingLevel.Critical);
            }
        }

        private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            try
            {
                ExecuteFunction(EventEnum.BONetworkChanged);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"Program.NetworkChange_NetworkAddressChanged() got exception {ex}", LoggingLevel.Critical);
            }
        }

        /// <summary>
        /// Only Resume, StatusChange and Suspend are forwarded to the modules. Other power modes
        /// are ignored.
        /// </summary>
        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                switch (e.Mode)
                {
                    case PowerModes.Resume:
                        {
                            ExecuteFunction(EventEnum.BOPowerResume, e.Mode);
                            break;
                        }
                    case PowerModes.StatusChange:
                        {
                            ExecuteFunction(EventEnum.BOPowerStatusChanged, e.Mode);
                            break;
                        }
                    case PowerModes.Suspend:
                        {
                            ExecuteFunction(EventEnum.BOPowerSuspend, e.Mode);
                            break;
                        }
                    default: break;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"Received SystemEvents_PowerModeChanged() got exception {ex}", LoggingLevel.Critical);
            }
        }

        /// <summary>
        /// Only logon, logoff, lock and unlock reach the modules. Console, remote and
        /// remote-control switches are listed but deliberately do nothing.
        /// </summary>
        private static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            try
            {
                switch (e.Reason)
                {
                    case SessionSwitchReason.SessionLogon:
                        {
                            ExecuteFunction(EventEnum.BOUserLogon);
                            break;
                        }
                    case SessionSwitchReason.SessionLogoff:
                        {
                            ExecuteFunction(EventEnum.BOUserLogout);
                            break;
                        }
                    case SessionSwitchReason.SessionLock:
                        {
                            ExecuteFunction(EventEnum.BOUserLock);
                            break;
                        }
                    case SessionSwitchReason.SessionUnlock:
                        {
                            ExecuteFunction(EventEnum.BOUserUnlock);
                            break;
                        }
                    case SessionSwitchReason.ConsoleConnect:
                        {
                            break;
                        }
                    case SessionSwitchReason.ConsoleDisconnect:
                        {
                            break;
                        }
                    case SessionSwitchReason.RemoteConnect:
                        {
                            break;
                        }
                    case SessionSwitchReason.RemoteDisconnect:
                        {
                            break;
                        }
                    case SessionSwitchReason.SessionRemoteControl:
                        {
                            break;
                        }
                    default: break;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"Program.SystemEvents_SessionSwitch() got exception {ex} for {e.Reason}", LoggingLevel.Critical);
            }
        }

        /// <summary>
        /// Each entry maps a namespace to a DLL path. The module type is "&lt;namespace&gt;.Entry",
        /// built with one EntryInfo argument that carries the shared connection and both keys.
        /// Every module receives ProcessExitJobs as its shutdown action. A missing type, a
        /// constructor failure or a type that is not IBackgroundProject (giving null from as)
        /// throws. The catch then skips every remaining module in this call.
        /// </summary>
        private static void LoadDlls(Dictionary<string, string> assemblyPathTable)
        {
            try
            {
                // The table is created once and reused, so modules from later calls, such as after
                // the EULA, are added to the same table.
                lock (_lockAssemblyTable)
                {
                    if (_assemblyTable == null)
                        _assemblyTable = new Dictionary<string, IBackgroundProject>();
                }

                EntryInfo info = new EntryInfo()
                {
                    Connection = _encryptConnection,
                    PublicKey = GetPublicKey(),
                    PrivateKey = GetPrivateKey()
                };

                foreach (var module in assemblyPathTable)
                {
                    // For example, the key "A.B" with the path "x.dll" loads x.dll and creates
                    // "A.B.Entry".
                    IBackgroundProject engine = Activator.CreateInstance(Assembly.LoadFrom(module.Value).GetType(module.Key + ".Entry"), new object[] { info }) as IBackgroundProject;
                    engine.AssignAppShutdownAction(ProcessExitJobs);
                    // Only modules whose Initial returns true are kept and receive events. Adding
                    // a key that is already loaded throws, which ends this LoadDlls call.
                    // The lock keeps the table whole while events read it on other threads.
                    if (engine.Initial() == true)
                    {
                        lock (_lockAssemblyTable)
                        {
                            _assemblyTable.Add(module.Key, engine);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"Program.LoadDlls() got exception {ex}", LoggingLevel.Critical);
            }
        }

        /// <summary>
        /// Calls the method that matches eventEnum on each loaded module, one at a time on the
        /// calling thread. Each module call has its own try, so one throwing module is logged and
        /// the rest still run. The "S_" and "E_" log lines bracket each call.
        /// </summary>
        private static void ExecuteFunction(EventEnum eventEnum, object arg = null)
        {
            try
            {
                int key_index = 0;
                // The modules are called from a copy, so a module loaded meanwhile by the licence
                // command cannot change the table during the loop.
                IBackgroundProject[] engines;
                lock (_lockAssemblyTable)
                {
                    engines = _assemblyTable.Values.ToArray();
                }

                foreach (var engine in engines)
                {
                    // key_index counts only modules that complete without throwing, so the name
                    // logged for a null entry is taken at that count.
                    if (engine == null)
                    {
                        try
                        {
                            var keys = _assemblyTable.Keys;
                            string[] values = new string[keys.Count];
                            keys.CopyTo(values, 0);
                            BgLoggingHelper.Log("ExecuteFunction  " + values[key_index] + " is null", LoggingLevel.Info);
                        }
                        catch
                        {
                            BgLoggingHelper.Log("ExecuteFunction  get key fail, a item is null", LoggingLevel.Critical);
                        }

                        continue;
                    }

                    try
                    {
                        string engine_name = string.Empty;
                        try { 
                            // The logged name drops the "MIRIVO.Bg." prefix and the ".Entry"
                            // suffix. For example, "MIRIVO.Bg.X.Entry" becomes "X".
                            engine_name = engine.ToString().Replace("MIRIVO.Bg.", string.Empty); 
                            engine_name = engine_name.Replace(".Entry", string.Empty);
                        }
                        catch (Exception ex) 
                        {
                            BgLoggingHelper.Log($"{ex}", LoggingLevel.Critical);
                        }
           
                        BgLoggingHelper.Log($"S_ {engine_name} {eventEnum}", LoggingLevel.Info);

                        switch (eventEnum)
                        {
                            case EventEnum.BOUserLock:
                                engine?.UserLock();
                                break;
                            case EventEnum.BOUserUnlock:
                                engine?.UserUnlock();
                                break;
                            case EventEnum.BOUserLogon:
                                engine?.UserLogon();
                                break;
                            case EventEnum.BOUserLogout:
                                engine?.UserLogout();
                                break;
                            case EventEnum.BOPowerResume:
                                engine?.PowerResume();
                                break;
                            case EventEnum.BOPowerStatusChanged:
                                engine?.PowerStatusChanged();
                                break;
                            case EventEnum.BOPowerSuspend:
                                engine?.PowerSuspend();
                                break;
                            case EventEnum.BONetworkChanged:
                                engine?.NetworkChanged();
                                break;
                            case EventEnum.BOProcessTerminated:
                                engine?.Terminated();
                                break;
                            case EventEnum.BOModernStandbyResume:
                                engine?.ModernStandbyResume();
                                break;
                            case EventEnum.BOModernStandbySuspend:
                                engine?.ModernStandbySuspend();
                                break;
                            default: break;
                        }

                        BgLoggingHelper.Log($"E_ {engine_name} {eventEnum}", LoggingLevel.Info);
                    }
                    catch (Exception ex)
                    {
                        BgLoggingHelper.Log($"{ex}", LoggingLevel.Critical);
                        continue;
                    }

                    // A module that throws skips this increment because of the continue above.
                    key_index++;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"Program.ExecuteFunction() get exception {ex}", LoggingLevel.Critical);
            }
        }

        /// <summary>
        /// The value is ignored. This runs the same cleanup as a normal exit, which ends with
        /// Shutdown.
        /// </summary>
        private static void ShutdownCmd(AppServiceRequestReceivedEventArgs args, string value)
        {
            BgLoggingHelper.Log("ShutdownCmd", LoggingLevel.Info);
            ProcessExitJobs();
        }

        /// <summary>
        /// Loads the modules that were held back until EULA acceptance, then replies with an
        /// encrypted "Eula.ModuleLoaded". LoadDlls catches its own failures, so the reply is sent
        /// even if some modules did not load.
        /// </summary>
        private static void EulaAppliedCmd(AppServiceRequestReceivedEventArgs args, string value)
        { 
            try
            {
              LoadDlls(FeatureConfig.GetWaitingForEulaModule());
              // _publicKey is read directly, relying on LoadDlls having filled it through
              // GetPublicKey just before.
              var task = args.Request.SendResponseAsync(CryptographyHelper.EncryptCommand("Eula.ModuleLoaded", string.Empty, _publicKey));
              task.Completed += delegate { return; };
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"Program.ExecuteFunction() get exception {ex}", LoggingLevel.Critical);
            }
        }


        #region ModernStandby
        // Create your delegate function
        private delegate UInt64 DEVICE_NOTIFY_CALLBACK_ROUTINE(IntPtr Context, UInt64 Type, IntPtr Setting);

        // Create your structs, for parms, you can use a pointer in your C# version or send it over as a ref
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceNotifySubscribeParameters
        {
            /// <summary>
            /// Marshals the delegate as a native function pointer that the system calls on suspend
            /// and resume.
            /// </summary>
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public DEVICE_NOTIFY_CALLBACK_ROUTINE Callback;
            public IntPtr Context;
        }

        /// <summary>
        /// Registration handle. Zero means not registered or already released.
        /// </summary>
        private static IntPtr _hPowerNotify = IntPtr.Zero;

        /// <summary>
        /// Flag telling RegisterSuspendResumeNotification that the recipient is a callback
        /// structure rather than a window handle.
        /// </summary>
        private const int DEVICE_NOTIFY_CALLBACK = 2;
        /// <summary>
        /// Power broadcast type for entering suspend, handled in ModernStandbyCallback.
        /// </summary>
        private const UInt64 PBT_APMSUSPEND = 4;
        /// <summary>
        /// Power broadcast type for resuming from suspend, handled in ModernStandbyCallback.
        /// </summary>
        private const UInt64 PBT_APMRESUMESUSPEND = 7;


        /// <summary>
        /// Kept in a static field so that the delegate behind the native function pointer stays
        /// reachable and is not collected while the registration is active.
        /// </summary>
        private static DeviceNotifySubscribeParameters _deviceNotifyParms = new DeviceNotifySubscribeParameters()
        {
            Callback = ModernStandbyCallback,
            Context = IntPtr.Zero
        };

        /// <summary>
        /// Called by the system on its own thread. Suspend (4) and resume-from-suspend (7) are
        /// forwarded to the modules, and any other type is ignored. It always returns 0.
        /// </summary>
        public static UInt64 ModernStandbyCallback(IntPtr Context, UInt64 type, IntPtr Setting)
        {
            // Handle your enter/exit code here
            switch (type)
            {
                case PBT_APMSUSPEND:
                    {
                        ExecuteFunction(EventEnum.BOModernStandbySuspend);
                        break;
                    }
                case PBT_APMRESUMESUSPEND:
                    {
                        ExecuteFunction(EventEnum.BOModernStandbyResume);
                        break;
                    }
            }

            return 0;
        }
        #endregion
    }
}
