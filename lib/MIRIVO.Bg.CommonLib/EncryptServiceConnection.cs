using System;
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.Logging;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;

namespace MIRIVO.Bg.CommonLib
{
    /// <summary>
    /// The one connection to the front end's app service in this app's own package, over which
    /// the front end's encrypted commands arrive.
    /// </summary>
    public class EncryptServiceConnection
    {
        private static readonly EncryptServiceConnection _instance = new EncryptServiceConnection();

        private AppServiceConnection _connection;

        public static EncryptServiceConnection GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Opens the connection and keeps it when it succeeds. An exception is logged and gives
        /// a failed status, so the caller's retries still apply.
        /// </summary>
        public AppServiceConnectionStatus EstablishConnection(string appServiceName)
        {
            try
            {
                AppServiceConnection connection = new AppServiceConnection()
                {
                    AppServiceName = appServiceName,
                    PackageFamilyName = Package.Current.Id.FamilyName
                };

                AppServiceConnectionStatus status = connection.OpenAsync().AsTask().Result;
                BgLoggingHelper.Log($"EstablishConnection {appServiceName}: {status}", LoggingLevel.Info);

                if (status != AppServiceConnectionStatus.Success)
                {
                    connection.Dispose();
                    return status;
                }

                // The front end closing the service means its full-trust side is gone.
                connection.ServiceClosed += (sender, args) => CrossModulesObserver.GetInstance().Notify(CrossModulesObserver.CrossModulesObserverEvent.FullTrustProcessDied);
                _connection = connection;
                return status;
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
                return AppServiceConnectionStatus.Unknown;
            }
        }

        public void AddRequestHandler(TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler)
        {
            _connection.RequestReceived += handler;
        }

        /// <summary>
        /// Does nothing while no connection is open, so that the exit jobs go on after a failed start.
        /// </summary>
        public void RemoveRequestHandler(TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler)
        {
            if (_connection != null)
            {
                _connection.RequestReceived -= handler;
            }
        }
    }
}
