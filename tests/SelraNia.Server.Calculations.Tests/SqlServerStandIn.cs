/*
 * Starts SqlServerStub once per test process on a free loopback port and waits until it accepts
 * connections. It then points the connection-string environment variable named by
 * Databases.SelraNiaSetting at that port.
 */
using SelraNia.Common.Config;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SelraNia.Server.Calculations.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) once, on a free loopback port with Data/items.json,
    /// and points the connection-string setting at it.
    /// </summary>
    public static class SqlServerStandIn
    {
        /// <summary>
        /// Lazy runs Start once, even when tests call EnsureStarted from several threads.
        /// </summary>
        private static readonly Lazy<bool> started = new Lazy<bool>(Start);

        public static void EnsureStarted()
        {
            _ = started.Value;
        }

        private static bool Start()
        {
            // Port 0 lets the system pick a free port, and stopping the probe frees that port for
            // the server.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string data = Path.Combine(AppContext.BaseDirectory, "Data", "items.json");
            // A background thread does not keep the test process alive.
            new Thread(() => SqlServerStub.Program.Main(new[] { port.ToString(), data })) { IsBackground = true }.Start();
            // Makes up to 100 connection attempts 50 ms apart, about five seconds in all.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        break;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }

            Environment.SetEnvironmentVariable(Databases.SelraNiaSetting, "Server=127.0.0.1," + port + ";Database=SelraNia;User ID=sa;Password=stand-in;Encrypt=false;Connect Timeout=10");
            return true;
        }
    }
}
