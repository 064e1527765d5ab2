// Stands in for SQL Server: listens on 127.0.0.1 for SqlClient's TDS and runs what it receives on SQLite.
// Usage: dotnet SqlServerStandIn.dll --port N [--schema path]
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 14330;
            string schema = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--schema") schema = args[i + 1];
                else { Console.Error.WriteLine("usage: --port N [--schema path]"); return 2; }
            }
            var database = new Database(schema);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(() => new TdsConnection(client, database).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
