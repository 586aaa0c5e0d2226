/*
 * Starts a built stub program from the test output folder with its standard output redirected, and
 * queues every printed line in a blocking collection. WaitFor takes lines through TestSetup.Next
 * until one contains the text and drops those before it, so each printed line can satisfy only one
 * wait. FreePort asks the OS for a loopback port that is free at that moment.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace CalvaBex.Tests
{
    /// <summary>
    /// A stand-in from stubs/ (built beside the tests) run as a process; its output lines can be
    /// awaited, each wait bounded.
    /// </summary>
    sealed class StubProcess : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public StubProcess(string name, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(PathOf(name)) { RedirectStandardOutput = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            process = Process.Start(info);
            // A null Data marks the end of the output and is skipped. The handler is attached
            // before reading begins.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public static string PathOf(string name)
        {
            // Only Windows builds carry the .exe suffix.
            return Path.Combine(AppContext.BaseDirectory, name + (OperatingSystem.IsWindows() ? ".exe" : ""));
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string WaitFor(string text)
        {
            return TestSetup.Next(lines, line => line.Contains(text), "an output line with " + text);
        }

        public void Dispose()
        {
            // Kills the process only if it is still running, then waits at most 5 seconds for it
            // to exit.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit(5000);
        }
    }
}
