/*
 * Runs each viewer session as a child process and keeps it in a locked list until it exits. On
 * exit the Exited handler removes it and raises OnProcessExit. IsAppRunning answers from that list
 * by ReferenceID, and CloseAllApps kills whatever the list holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CalvaBex.Common;
using Newtonsoft.Json;

namespace CalvaBex.Viewer
{
    public class RpcAppFeatures
    {
        public bool EnableUDP { get; set; }
        public bool EnableFileTransfer { get; set; }
        public bool EnableBHS { get; set; }
        public bool EnableChat { get; set; }
        public bool EnableClipboard { get; set; }
        public bool EnableBlockInput { get; set; }
        public bool EnableTakeScreenshot { get; set; }
        public bool EnableWhiteboard { get; set; }
        public bool EnableRecording { get; set; }
        public bool EnableRestart { get; set; }
    }

    public class RpcAppStartParam
    {
        public string ReferenceID { get; set; }
        public string Url { get; set; }
        public bool UseSSL { get; set; }
        public string MachineId { get; set; }
        public string MachineDescription { get; set; }
        public string UserName { get; set; }
        public string TokenOwner { get; set; }
        public string Token { get; set; }
        public RpcAppFeatures AppFeatures { get; set; }
    }

    public class ProcessItem
    {
        public RpcAppStartParam StartParam { get; set; }
        public Process Process { get; set; }
    }

    /// <summary>
    /// Starts the remote-viewer program, one process per session, and hands it the start
    /// parameters as one line of JSON on its standard input. The program is named by the
    /// environment variable CALVABEX_VIEWER_PATH, else RemoteViewer.exe beside LanmeVex.exe.
    /// </summary>
    public class RpcAppConnect
    {
        /// <summary>
        /// Guarded by its own lock because Exited handlers run on thread-pool threads while callers
        /// use other threads.
        /// </summary>
        readonly List<ProcessItem> processes = new List<ProcessItem>();

        public event Action<ProcessItem> OnProcessExit;

        static string ViewerPath
        {
            get
            {
                return Environment.GetEnvironmentVariable("CALVABEX_VIEWER_PATH")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteViewer.exe");
            }
        }

        public void startViewerApp(RpcAppStartParam startParam)
        {
            ProcessItem item = new ProcessItem { StartParam = startParam, Process = new Process() };
            // Redirecting standard input needs UseShellExecute false; a viewer path that cannot be
            // found makes Start throw.
            item.Process.StartInfo = new ProcessStartInfo(ViewerPath) { UseShellExecute = false, RedirectStandardInput = true };
            // Without this the Exited event is never raised, and entries would stay in the list.
            item.Process.EnableRaisingEvents = true;
            item.Process.Exited += (sender, e) =>
            {
                lock (processes)
                    processes.Remove(item);
                LogWriter.Debug("Viewer exited for " + startParam.ReferenceID);
                OnProcessExit?.Invoke(item);
            };
            try
            {
                // Start and Add share the lock, so a process that exits at once cannot have its
                // Exited handler try to remove the item before it is added.
                lock (processes)
                {
                    item.Process.Start();
                    processes.Add(item);
                }
                item.Process.StandardInput.WriteLine(JsonConvert.SerializeObject(startParam));
                item.Process.StandardInput.Close();
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown; a failed Start leaves nothing in the list,
                // while a failed write leaves the started process in it.
                LogWriter.Error("Error starting the viewer " + ViewerPath + ": " + ex.Message);
            }
        }

        public bool IsAppRunning(string hostMachineId)
        {
            lock (processes)
                return processes.Exists(p => p.StartParam.ReferenceID == hostMachineId && !p.Process.HasExited);
        }

        public void CloseAllApps()
        {
            List<ProcessItem> running;
            // The list is copied so Kill runs outside the lock while Exited handlers remove
            // entries; this method removes nothing itself.
            lock (processes)
                running = new List<ProcessItem>(processes);
            foreach (ProcessItem item in running)
            {
                try
                {
                    // Kill throws for a process that has already exited; that is logged and the
                    // loop goes on.
                    item.Process.Kill();
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Error closing the viewer: " + ex.Message);
                }
            }
        }
    }
}
