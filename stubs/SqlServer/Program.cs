// Stand-in for Microsoft SQL Server, which cannot be had on these machines. It speaks the TDS 7.4 that
// Mono's System.Data.SqlClient sends (PRELOGIN without encryption, LOGIN7 with a SQL login, SQL batches,
// sp_executesql, SqlBulkCopy) on 127.0.0.1 and runs the T-SQL of RealTimeServer on SQLite: each database
// is the file <data folder>/<database>.sqlite, created from the scripts of the script folders when it is new.
// It has one SQL login, LOGIN with PASSWORD; any other login fails (error 18456).
//   dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll PORT DATA_FOLDER LOGIN PASSWORD SCRIPT_FOLDER...
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: SqlServer PORT DATA_FOLDER LOGIN PASSWORD SCRIPT_FOLDER...");
            Environment.Exit(2);
        }
        int port = int.Parse(args[0]);
        Directory.CreateDirectory(args[1]);
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port + ", databases in " + Path.GetFullPath(args[1]));
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            TdsSession session = new TdsSession(client, args[1], args[2], args[3], args.Skip(4).ToArray());
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }
}
