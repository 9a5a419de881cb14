/*
 * Starts stubs/sqlserver.py as a Python process that serves the schema and the sample data on a
 * free loopback port, and exposes a connection string to it. The constructor walks up from the
 * test output directory until it finds stubs, and it returns only after the process prints a line.
 * Dispose kills the process. FreePort and ConnectionTo are static, so tests can also target a port
 * where nothing listens.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace osm2mssql.RestService.Tests
{
    /// <summary>
    /// Runs stubs/sqlserver.py, the SQL Server stand-in, on a free port with the schema and the sample.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        public StandIn()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // The relative script paths below resolve against this root, which becomes the
            // WorkingDirectory.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            var port = FreePort();
            // The arguments are the port, then the schema script, then the sample script.
            _process = Process.Start(new ProcessStartInfo("python3", string.Format("stubs/sqlserver.py {0} src/Schema.sql stubs/sample.sql", port))
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The stand-in prints its first line once it listens.
            if (_process.StandardOutput.ReadLine() == null)
            {
                // A null first line means standard output closed before the process printed
                // anything.
                throw new InvalidOperationException("The SQL Server stand-in did not start.");
            }

            ConnectionString = ConnectionTo(port);
        }

        public SqlConnectionStringBuilder ConnectionString { get; private set; }

        public static SqlConnectionStringBuilder ConnectionTo(int port)
        {
            return new SqlConnectionStringBuilder { DataSource = "127.0.0.1," + port, UserID = "osm", Password = "osm", ConnectTimeout = 5 };
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port, and stopping the listener releases
            // it for the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _process.Kill();
            // Waiting after Kill ensures the process has ended before disposal returns.
            _process.WaitForExit();
        }
    }
}
