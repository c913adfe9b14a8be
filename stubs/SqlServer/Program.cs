// Stand-in for SQL Server: listens on 127.0.0.1, speaks TDS 7.4 without TLS and hands the SQL on to SQLite.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            TdsServer server = new TdsServer(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Start());
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
