// Stand-in for the maker's launcher SDK, which can't be had here. It starts the file as an
// ordinary process of the current user, not as SYSTEM.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Hp.Bridge.Client.SDKs.LauncherSDK
{
    public class LaunchResult
    {
        /// <summary>
        /// The started process's id; 0 when it did not start.
        /// </summary>
        public int LaunchedPid { get; set; }
    }

    public class RpcClientResult
    {
        /// <summary>
        /// 0 when the process started, else the error code.
        /// </summary>
        public int Status { get; set; }
    }

    public class CreateProcessResult
    {
        public LaunchResult Result { get; set; } = new LaunchResult();

        public RpcClientResult RpcClientResult { get; set; } = new RpcClientResult();
    }

    public static class LauncherHelper
    {
        public static Task<CreateProcessResult> CreateProcessAsSystem(string path, bool showWindow)
        {
            CreateProcessResult result = new CreateProcessResult();
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = !showWindow }))
                {
                    result.Result.LaunchedPid = process.Id;
                }
            }
            catch (Exception ex)
            {
                result.RpcClientResult.Status = ex is Win32Exception win32 ? win32.NativeErrorCode : ex.HResult;
            }

            return Task.FromResult(result);
        }
    }
}
