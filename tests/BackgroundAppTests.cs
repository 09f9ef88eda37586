/*
 * Checks the background app's two embedded JSON resources, the shared observer, removing a handler
 * with no connection, and the pipe client reaching a same-named server.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading.Tasks;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.CommonLib.BackgroundSysPipe;
using MIRIVO.Cross.CommonLib;
using Newtonsoft.Json;
using Xunit;

namespace MIRIVO.Bg.BackgroundApp.Tests
{
    public class BackgroundAppTests
    {
        [Theory]
        [InlineData("MIRIVO.Bg.BackgroundApp.JSON.Data1.json")]
        [InlineData("MIRIVO.Bg.BackgroundApp.JSON.Data2.json")]
        public void KeyResourceIsEmbeddedUnderTheNameAppReads(string resourceName)
        {
            // A resource missing under this name gives a null stream, so the StreamReader throws
            // and the test fails.
            using (Stream stream = Assembly.Load("MIRIVO.Bg.BackgroundApp").GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                double[] numbers = JsonConvert.DeserializeObject<double[]>(reader.ReadToEnd());
                Assert.NotEmpty(numbers);
            }
        }

        [Fact]
        public void ObserverHandsFullTrustProcessDiedToSubscriber()
        {
            CrossModulesObserver.CrossModulesObserverEvent? received = null;
            // Notify runs subscribers synchronously, so received is set before the assert; the
            // subscription stays on the singleton for the rest of the run.
            CrossModulesObserver.GetInstance().Subscribe(eventId => received = eventId);

            CrossModulesObserver.GetInstance().Notify(CrossModulesObserver.CrossModulesObserverEvent.FullTrustProcessDied);

            Assert.Equal(CrossModulesObserver.CrossModulesObserverEvent.FullTrustProcessDied, received);
        }

        [Fact]
        public void RemovingRequestHandlerWithoutConnectionLetsExitJobsGoOn()
        {
            // Passes only if nothing throws, which holds while nothing in the process has opened
            // the connection.
            EncryptServiceConnection.GetInstance().RemoveRequestHandler((sender, args) => { });
        }

        [Fact]
        public async Task PipeClientConnectsToSystemHelperPipe()
        {
            // Created before Initialize, under the exact name the client uses.
            using (NamedPipeServerStream server = new NamedPipeServerStream("MIRIVO.Bg.BackgroundSys", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                SysPipeClientBackgroundApp.Initialize();

                // Throws a TimeoutException if the client has not connected within ten seconds.
                await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));

                Assert.True(server.IsConnected);
            }
        }
    }
}
