/*
 * Runs ViewerService against a separately started stub broker and stub hosts, all on 127.0.0.1.
 * The constructor clears storage, starts the broker on a free port and stores a registration that
 * points at it. Each test then builds its service from that stored registration through
 * ServiceFromStorage, so the login data makes a full trip through the settings file. Service
 * events are pushed into blocking collections and read with TestSetup.Next, which bounds each wait
 * at 10 seconds. Dispose kills the broker, and the using blocks kill the hosts a test starts.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CalvaBex.Common;
using CalvaBex.Viewer;
using Xunit;

namespace CalvaBex.Tests
{
    /// <summary>
    /// ViewerService against the broker and host stand-ins, with its ConnectionData read from
    /// storage as MainWindow reads it.
    /// </summary>
    public class BrokerTests : IDisposable
    {
        // The login that the viewer, the broker and the hosts share holds reserved URL characters.
        const string UserName = "user 1&2", Token = "se+cret&=";
        /// <summary>
        /// Picked once per test instance and shared by the broker, the stored BrokerServer and
        /// every host; StartBroker reuses it, so a restarted broker listens at the address the
        /// viewer already holds.
        /// </summary>
        readonly int port = StubProcess.FreePort();
        /// <summary>
        /// Not readonly because BrokerDropsLink replaces it with a restarted broker; Dispose kills
        /// whichever one is current.
        /// </summary>
        StubProcess broker;

        public BrokerTests()
        {
            // Starts from an empty settings file, so no registration left by an earlier test is
            // read back.
            TestSetup.ClearStorage();
            broker = StartBroker();
            StorageFactory.DefaultStorage.RegisterHost(new RegistrationData { EmailAddress = "user@calvabex.example", UserName = UserName, BrokerServer = "ws://127.0.0.1:" + port, Token = Token, MachineID = "VIEWERMAC" });
        }

        public void Dispose()
        {
            broker.Dispose();
        }

        StubProcess StartBroker()
        {
            // The broker is given the port and the shared token. WaitFor blocks until it prints a
            // line containing listening, so no test connects before it accepts, and it throws
            // TimeoutException after 10 seconds.
            StubProcess started = new StubProcess("Broker", port.ToString(), Token);
            started.WaitFor("listening");
            return started;
        }

        StubProcess StartHost(string name, params string[] more)
        {
            // Every host logs in with the viewer's user name and token, so they all appear in this
            // viewer's host list; the extra arguments in more are appended after the fixed ones.
            return new StubProcess("Host", new[] { "--broker", "ws://127.0.0.1:" + port, "--user", UserName, "--token", Token, "--name", name, "--notify-port", "0" }.Concat(more).ToArray());
        }

        static ViewerService ServiceFromStorage()
        {
            // The registration is read back from storage rather than reused from the constructor,
            // so the reserved characters in UserName and Token have passed through the saved file.
            StorageFactory.DefaultStorage.GetRegistrationDataHost(out RegistrationData registerData);
            return new ViewerService { ConnectionData = registerData };
        }

        [Fact]
        public async Task Login_ConnectOnlyWithStoredRegistration_WrongTokenRefusedBy406()
        {
            ViewerService viewer = ServiceFromStorage();
            Assert.True(await viewer.ConnectOnly());
            Assert.True(viewer.Connected);
            await viewer.Close();
            Assert.False(viewer.Connected);
            // Connect reads the broker's first reply, which is the 406 error if the token arrived
            // changed.
            Assert.True(await viewer.Connect());
            await viewer.Close();

            // A fresh service whose token the broker does not know: Connect must return false and
            // leave Connected false.
            ViewerService wrongToken = ServiceFromStorage();
            wrongToken.ConnectionData.Token = "not-the-token";
            Assert.False(await wrongToken.Connect());
            Assert.False(wrongToken.Connected);
        }

        [Fact]
        public async Task HostList_SortedAndUpdatedWhenAHostGoes()
        {
            // Each OnHostModelChanged delivers a whole host list, and lists queue here in arrival
            // order, so Next can skip the ones taken before both hosts reported.
            BlockingCollection<HostMachineModel> lists = new BlockingCollection<HostMachineModel>();
            ViewerService viewer = ServiceFromStorage();
            viewer.OnHostModelChanged += lists.Add;
            Assert.True(await viewer.ConnectOnly());
            // Listen is not awaited; it runs in the background and raises the events that fill the
            // collections.
            _ = Task.Run(viewer.Listen);

            using (StubProcess hostB = StartHost("HOSTB"))
            using (StubProcess hostA = StartHost("HOSTA"))
            {
                // Earlier lists in which only one host had come up yet are dropped until one shows
                // exactly two hosts with status 1.
                HostMachineModel both = TestSetup.Next(lists, l => l.host_details.Count(h => h.host_status == "1") == 2, "two hosts online");
                // The hosts start in the order B then A. Sort uses the element type's default
                // comparison, and the next assertion expects it to put PH_HOSTA before PH_HOSTB.
                both.host_details.Sort();
                Assert.Equal(new[] { "PH_HOSTA", "PH_HOSTB" }, both.host_details.Select(h => h.machine_id));
                Assert.All(both.host_details, h => Assert.Equal("1", h.host_os));
            }
            // Leaving the using block kills both host processes, and this waits for a list that
            // shows both of them with status 0.
            TestSetup.Next(lists, l => l.host_details.Count(h => h.host_status == "0") == 2, "two hosts gone");
            await viewer.Close();
        }

        [Fact]
        public async Task Launch_HostAnswersStartViewer_OrHostNotReady()
        {
            BlockingCollection<HostMachineModel> lists = new BlockingCollection<HostMachineModel>();
            BlockingCollection<ReceiveMessageModel> started = new BlockingCollection<ReceiveMessageModel>();
            BlockingCollection<string> notReady = new BlockingCollection<string>();
            ViewerService viewer = ServiceFromStorage();
            viewer.OnHostModelChanged += lists.Add;
            viewer.OnHostStarted += started.Add;
            viewer.OnHostNotReady += notReady.Add;
            Assert.True(await viewer.ConnectOnly());
            _ = Task.Run(viewer.Listen);

            using StubProcess ready = StartHost("HOST1", "--server-url", "wss://session.local:9443/s", "--features", "enableFT,enableChat");
            using StubProcess busy = StartHost("HOST2", "--not-ready");
            // Launch is sent only after a list shows both hosts with status 1.
            TestSetup.Next(lists, l => l.host_details.Count(h => h.host_status == "1") == 2, "two hosts online");

            // The reply below must carry udpSwitchingDelay 5, the value passed here. serverUrl and
            // the feature flags come from HOST1's --server-url and --features arguments.
            await viewer.Launch("PH_HOST1", true, 5, false);
            ReceiveMessageModel reply = TestSetup.Next(started, m => true, "startViewer");
            Assert.Equal("PH_HOST1", reply.from_machine_id);
            var fields = reply.getParams();
            Assert.Equal("wss://session.local:9443/s", ReceiveMessageModel.GetStringParam(fields, "serverUrl"));
            // Each getter's last argument is the fallback for an absent field. The bool fallbacks
            // are false, so these assertions pass only if the host really sent true.
            Assert.True(ReceiveMessageModel.GetBoolParam(fields, "useSSL", false));
            Assert.True(ReceiveMessageModel.GetBoolParam(fields, "enableUDP", false));
            // The fallback 3 differs from the expected 5, so a missing field fails here.
            Assert.Equal(5, ReceiveMessageModel.GetIntParam(fields, "udpSwitchingDelay", 3));
            Assert.True(ReceiveMessageModel.GetBoolParam(fields, "enableFT", false));
            Assert.True(ReceiveMessageModel.GetBoolParam(fields, "enableChat", false));
            // enableWhiteboard was not in HOST1's --features list, so it must read false.
            Assert.False(ReceiveMessageModel.GetBoolParam(fields, "enableWhiteboard", false));
            // The machineId the ready host prints holds both the launched id PH_HOST1 and the
            // stored MachineID VIEWERMAC.
            ready.WaitFor("\"machineId\":\"PH_HOST1_PV_VIEWERMAC\"");

            // HOST2 was started with --not-ready, so this launch must raise OnHostNotReady with
            // its id instead of OnHostStarted.
            await viewer.Launch("PH_HOST2", false, 3, false);
            Assert.Equal("PH_HOST2", TestSetup.Next(notReady, id => true, "hostNotReady"));
            await viewer.Close();
        }

        [Fact]
        public async Task BrokerDropsLink_OnWebSocketClosed_ThenReconnectAfterRestartService()
        {
            BlockingCollection<bool> closed = new BlockingCollection<bool>();
            ViewerService viewer = ServiceFromStorage();
            viewer.OnWebSocketClosed += () => closed.Add(true);
            Assert.True(await viewer.ConnectOnly());
            _ = Task.Run(viewer.Listen);

            // Killing the broker process drops the socket under the running Listen, which must
            // raise OnWebSocketClosed and leave Connected false.
            broker.Dispose();
            TestSetup.Next(closed, c => c, "OnWebSocketClosed");
            Assert.False(viewer.Connected);

            // MainWindow.OnWebSocketClosed: the quit cancels the service's token, the restart
            // gives it a new one for the reconnect loop.
            broker = StartBroker();
            viewer.QuitConnection();
            // The restarted broker is already listening on the same port, yet ConnectOnly must
            // fail until RestartService runs.
            Assert.False(await viewer.ConnectOnly());
            viewer.RestartService();
            Assert.True(await viewer.ConnectOnly());
            await viewer.Close();
        }
    }
}
