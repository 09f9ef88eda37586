using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Cross.Logging;

namespace MIRIVO.Bg.CommonLib.BackgroundSysPipe
{
    /// <summary>
    /// The background app's end of the named pipe to the system helper process.
    /// </summary>
    public static class SysPipeClientBackgroundApp
    {
        private const string _pipeName = "MIRIVO.Bg.BackgroundSys";
        private const int _connectTimeoutMs = 30000;

        private static NamedPipeClientStream _pipe;

        /// <summary>
        /// Connects on a background task, so that the start is not held up while the helper
        /// process comes up; the connected stream is kept open.
        /// </summary>
        public static void Initialize()
        {
            Task.Run(async () =>
            {
                NamedPipeClientStream pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await pipe.ConnectAsync(_connectTimeoutMs);
                    _pipe = pipe;
                    BgLoggingHelper.Log($"SysPipe {_pipeName} connected", LoggingLevel.Info);
                }
                catch (Exception ex)
                {
                    pipe.Dispose();
                    BgLoggingHelper.Log($"SysPipe {_pipeName} not connected: {ex}", LoggingLevel.Error);
                }
            });
        }
    }
}
