using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace KBpAsinsBD.Tests
{
    /// <summary>
    /// Runs the stand-in application server (stubs/AppServer) with mono on a free localhost port and
    /// keeps every line it prints: one line per call it receives.
    /// </summary>
    public sealed class AppServerFixture : IDisposable
    {
        public readonly string Port = FreePort();
        private readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        private readonly string writeReplyDelay;
        private Process process;

        public AppServerFixture() : this("0") { }

        /// <summary>A server whose replies to AS_ApplyUpdates and EjecutarSQL wait this many seconds.</summary>
        internal AppServerFixture(string writeReplyDelay)
        {
            this.writeReplyDelay = writeReplyDelay;
            Start();
        }

        public static string FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        /// <summary>Whether the server printed this call line, waiting a little for its output.</summary>
        public bool Received(string call) => SpinWait.SpinUntil(() => Calls.Contains(call), TimeSpan.FromSeconds(5));

        public void Restart()
        {
            Dispose();
            Calls.Clear();
            Start();
        }

        private void Start()
        {
            var ready = new TaskCompletionSource();
            var exe = typeof(AppServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AppServer").Value;
            process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port} {writeReplyDelay}") { RedirectStandardOutput = true });
            process.OutputDataReceived += (_, line) =>
            {
                if (line.Data == null)
                    return;
                Calls.Enqueue(line.Data);
                if (line.Data.StartsWith("AppServer ready"))
                    ready.TrySetResult();
            };
            process.BeginOutputReadLine();
            if (!ready.Task.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("The stand-in application server did not start");
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
