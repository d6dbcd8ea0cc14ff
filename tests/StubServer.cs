using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Com.Ralnolor.PrintOrder.Tests
{
    /// <summary>
    /// Runs the order server's stand-in (stubs/server.js) as a child process: Send types a line
    /// into it, Next reads the next message it printed.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Port;
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public StubServer() : this(FreePort()) { }

        /// <param name="port">The port to listen on; blank for the one App.config names.</param>
        public StubServer(string port)
        {
            Port = port;
            ProcessStartInfo info = new ProcessStartInfo("node", string.Format("\"{0}\" {1}", Path.Combine(Root, "stubs", "server.js"), port));
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The stand-in says on standard error when it listens.
            Assert.StartsWith("listening", process.StandardError.ReadLine());
        }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>The next message the server received, or null after the timeout.</summary>
        public string Next(int seconds = 20)
        {
            string line;
            return lines.TryTake(out line, seconds * 1000) ? line : null;
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(10000))
            {
                process.Kill();
            }
        }

        public static string FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "server.js")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }
    }
}
