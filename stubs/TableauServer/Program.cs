// Stand-in for Tableau Server, not the real product: serves the web interface calls that
// tableau_controller makes, from state kept in memory (see README.md).
using System;
using System.Threading;

namespace TableauStub
{
    public static class Program
    {
        /* dotnet run --project stubs/TableauServer -- PORT ADMIN PASSWORD */
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: TableauServer PORT ADMIN PASSWORD");
                Environment.Exit(2);
            }
            TableauServer server = new TableauServer(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine("Tableau Server stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
