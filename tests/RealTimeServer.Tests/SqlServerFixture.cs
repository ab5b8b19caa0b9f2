/*
 * Runs a SQL Server-compatible server as a separate dotnet process on a free loopback port and
 * blocks until it accepts TCP connections. Tests then get its address in several forms: a
 * host,port string, a DatabaseInfo, a dbinfo.dat file, and direct queries through SqlClient. Every
 * form uses the sa login with password secret. xUnit creates one instance for the sql collection
 * and disposes it after that collection's last test, which kills the process.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataAccessLayer;
using Xunit;

namespace RealTimeServer.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) on a free port of 127.0.0.1 for the tests that need it.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly Process m_Process;
        public readonly int Port;

        public SqlServerFixture()
        {
            // The root, five directories up from the test assembly's folder, under which stubs and
            // src are looked up.
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(SqlServerFixture).Assembly.Location), "../../../../.."));
            // Binding to port 0 lets the OS pick a free port, which is read and then released so
            // the child process can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Arguments in order: server dll, port, a fresh data folder, login, password and the
            // src/Sql folder.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", string.Format("\"{0}/stubs/SqlServer/bin/Release/net10.0/SqlServer.dll\" {1} \"{2}\" sa secret \"{0}/src/Sql\"", root, Port, Priv.NewFolder()));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            m_Process = Process.Start(start);
            // Reading output asynchronously keeps the child from blocking when the redirected pipe
            // fills.
            m_Process.BeginOutputReadLine();
            // Retries every 200 ms; after 100 failed connects (about 20 seconds) the filter i <
            // 100 stops catching, and the SocketException fails the fixture.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Host and port joined by a comma, the form that SqlClient's Data Source accepts.
        /// </summary>
        public string Server => "127.0.0.1," + Port;

        /// <summary>
        /// A database of the stand-in as DatabaseInfo holds it: SQL login, encrypted password.
        /// </summary>
        public DatabaseInfo Database(string name)
        {
            return new DatabaseInfo { ServerName = Server, DatabaseName = name, UserName = "sa", Password = Samples.Encrypt("secret", Samples.PasswordKey, Samples.PasswordIV) };
        }

        /// <summary>
        /// The central database's dbinfo.dat, as the agent writes it.
        /// </summary>
        public string WriteDbInfo(string folder, string database)
        {
            string path = Path.Combine(folder, "dbinfo.dat");
            // Six lines in UTF-16 (Encoding.Unicode), with the password encrypted as in Database;
            // it must stay in step with the password given at startup.
            File.WriteAllLines(path, new[] { "central", Server, "0", "sa", Database(database).Password, database }, Encoding.Unicode);
            return path;
        }

        public DataTable Query(string database, string sql)
        {
            // Uses the plain password, unlike Database and WriteDbInfo.
            using (SqlConnection connection = new SqlConnection("Data Source=" + Server + ";Initial Catalog=" + database + ";User ID=sa;Password=secret"))
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, connection))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        public void Dispose()
        {
            m_Process.Kill();
        }
    }

    /// <summary>
    /// Test classes marked Collection("sql") share this one fixture, and xUnit runs them one after
    /// another rather than in parallel.
    /// </summary>
    [CollectionDefinition("sql")]
    public class SqlCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
