/*
 * Gathers Win32 window-message codes and their event values for handling power, session, shutdown
 * and device-change notifications. It also holds the console display-state power-setting GUID and
 * the monitor states reported for it. Everything sits in a nested class of Program.
 */
using System;
using System.Runtime.InteropServices;
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Bg.BackgroundApp.Properties;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.Device;
using Microsoft.Win32;

namespace MIRIVO.Bg.BackgroundApp
{
    internal class Program
    {
        /// <summary>
        /// The PBT_ values come in wParam with WM_POWERBROADCAST, the WTS_ values in wParam with
        /// WM_WTSSESSION_CHANGE, the ENDSESSION_ flags in lParam with WM_ENDSESSION, and the DBT_
        /// values with WM_DEVICECHANGE.
        /// </summary>
        internal class MirivoBackgroundConsts
        {
            public const Int32 WM_POWERBROADCAST = 0x0218;
            public const Int32 WM_WTSSESSION_CHANGE = 0x02B1;
            public const Int32 WM_ENDSESSION = 0x0016;
            public const Int32 WM_DEVICECHANGE = 0x0219;

            public const Int32 PBT_APMPOWERSTATUSCHANGE = 0x000A; // power status
            public const Int32 PBT_APMRESUMEAUTOMATIC = 0x0012; // resume from hibernation
            public const Int32 PBT_APMRESUMESUSPEND = 0x0007; // resume from standby/sleep
            public const Int32 PBT_APMSUSPEND = 0x0004; // suspend/hibernation
            public const Int32 PBT_POWERSETTINGCHANGE = 0x8013; // power setting change event

            public const Int32 WTS_CONSOLE_CONNECT = 0x1;
            public const Int32 WTS_CONSOLE_DISCONNECT = 0x2;
            public const Int32 WTS_REMOTE_CONNECT = 0x3;
            public const Int32 WTS_REMOTE_DISCONNECT = 0x4;
            public const Int32 WTS_SESSION_LOGON = 0x5;
            public const Int32 WTS_SESSION_LOGOFF = 0x6;
            public const Int32 WTS_SESSION_LOCK = 0x7;
            public const Int32 WTS_SESSION_UNLOCK = 0x8;

            /// <summary>
            /// These are bit flags tested in lParam. They are UInt32 because 0x80000000 is greater
            /// than Int32.MaxValue, 2147483647.
            /// </summary>
            public const UInt32 ENDSESSION_CLOSEAPP = 0x00000001;
            public const UInt32 ENDSESSION_CRITICAL = 0x40000000;
            public const UInt32 ENDSESSION_LOGOFF = 0x80000000;

            public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
            public const uint DBT_DEVNODES_CHANGED = 0x0007;
            public const uint DBT_DEVICEARRIVAL = 0x8000;
            public const uint DBT_DEVICEREMOVECOMPLETE = 0x8004;

            // Display state
            public static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid(0x6fe69556, 0x704a, 0x47a0, 0x8f, 0x24, 0xc2, 0x8d, 0x93, 0x6f, 0xda, 0x47);

            /// <summary>
            /// In the Win32 notification-registration calls, this flag means the recipient handle
            /// is a window.
            /// </summary>
            public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

            public enum MONITOR_STATE
            {
                OFF = 0x0,
                ON = 0x1,
                DIM = 0x2
            }

        }

    }
}
