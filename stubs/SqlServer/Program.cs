// Stand-in for SQL Server, not the real product: answers System.Data.SqlClient's login and SQL batches
// over TDS, running each query in SQLite (see README.md).
using System;
using System.Threading;

namespace SqlStub
{
    public static class Program
    {
        /* dotnet run --project stubs/SqlServer -- FOLDER [PORT] */
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SqlServer FOLDER [PORT]");
                Environment.Exit(2);
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            new SqlServer(args[0], port).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port + ", databases from " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
