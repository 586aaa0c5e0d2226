/*
 * Runs the remote viewer stub through RpcAppConnect. CALVABEX_VIEWER_PATH chooses the program, and
 * REMOTE_VIEWER_OUT names the file where the stub prints the parameters it received. The first
 * test polls that file and checks the values and the feature JSON. It then closes every app and
 * waits for OnProcessExit to hand back the same start parameters. The second test points the path
 * at a missing file and expects no running app and no exception.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using CalvaBex.Viewer;
using Xunit;

namespace CalvaBex.Tests
{
    /// <summary>
    /// RpcAppConnect as MainWindow uses it, pointed at the remote-viewer stand-in by the setting
    /// CALVABEX_VIEWER_PATH.
    /// </summary>
    public class ViewerAppTests
    {
        [Fact]
        public void StartViewerApp_StandInGetsParams_CloseAllAppsEndsIt_OnProcessExit()
        {
            string printed = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("CALVABEX_VIEWER_PATH", StubProcess.PathOf("RemoteViewer"));
            Environment.SetEnvironmentVariable("REMOTE_VIEWER_OUT", printed);
            RpcAppConnect connector = new RpcAppConnect();
            BlockingCollection<ProcessItem> exited = new BlockingCollection<ProcessItem>();
            connector.OnProcessExit += exited.Add;
            RpcAppStartParam startParam = new RpcAppStartParam
            {
                ReferenceID = "PH_HOST1", Url = "wss://session.local:9443/s", UseSSL = true, MachineId = "PH_HOST1_PV_VIEWERMAC",
                MachineDescription = "HOST1", UserName = "user1", TokenOwner = "user1", Token = "secret",
                AppFeatures = new RpcAppFeatures { EnableUDP = true, EnableChat = true },
            };

            connector.startViewerApp(startParam);
            string text = "";
            // Polls up to 100 times, 100 ms apart, so for about 10 seconds, until the printed text
            // includes AppFeatures.
            for (int i = 0; i < 100 && !text.Contains("AppFeatures"); i++)
            {
                Thread.Sleep(100);
                text = File.ReadAllText(printed);
            }
            Assert.Contains("ReferenceID: \"PH_HOST1\"", text);
            Assert.Contains("Url: \"wss://session.local:9443/s\"", text);
            Assert.Contains("MachineId: \"PH_HOST1_PV_VIEWERMAC\"", text);
            Assert.Contains("Token: \"secret\"", text);
            Assert.Contains("\"EnableChat\":true", text);
            // Running apps are looked up by ReferenceID, so PH_HOST1 is found and PH_HOST2, never
            // started, is not.
            Assert.True(connector.IsAppRunning("PH_HOST1"));
            Assert.False(connector.IsAppRunning("PH_HOST2"));

            connector.CloseAllApps();
            Assert.True(exited.TryTake(out ProcessItem item, TimeSpan.FromSeconds(10)));
            // The exit event returns the very object passed to startViewerApp, not a copy.
            Assert.Same(startParam, item.StartParam);
            Assert.False(connector.IsAppRunning("PH_HOST1"));
            File.Delete(printed);
        }

        [Fact]
        public void StartViewerApp_MissingProgram_IsLoggedNotThrown()
        {
            Environment.SetEnvironmentVariable("CALVABEX_VIEWER_PATH", Path.Combine(AppContext.BaseDirectory, "no-such-viewer"));
            RpcAppConnect connector = new RpcAppConnect();
            // The program file does not exist, so the start fails; the call must return without
            // throwing and register no app.
            connector.startViewerApp(new RpcAppStartParam { ReferenceID = "PH_HOST1" });
            Assert.False(connector.IsAppRunning("PH_HOST1"));
        }
    }
}
