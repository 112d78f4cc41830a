// Stand-in for Microsoft SQL Server: a TDS listener on 127.0.0.1 with SQLite behind it, for the
// "reporting plus" project's tests and local runs. It does no authentication and no encryption.
// Every answer comes from running the client's SQL on the SQLite file named on the command line.
// Usage: dotnet SqlServer.dll <port> <database.sqlite>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        internal static string DbPath, DbName;

        static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port)) {
                Console.Error.WriteLine("usage: SqlServer <port> <database.sqlite>");
                return 2;
            }
            DbPath = Path.GetFullPath(args[1]);
            DbName = Path.GetFileNameWithoutExtension(DbPath);
            using (var db = OpenDb()) { }   // creates the file when it is missing
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, database \"{DbName}\" = {DbPath}");
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }

        internal static SqliteConnection OpenDb()
        {
            var db = new SqliteConnection(new SqliteConnectionStringBuilder {
                DataSource = DbPath, Mode = SqliteOpenMode.ReadWriteCreate, DefaultTimeout = 30 }.ToString());
            db.Open();
            return db;
        }
    }
}
