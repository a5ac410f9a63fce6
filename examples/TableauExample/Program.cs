using System;
using System.Data;
using tableauREST9_v1;

namespace TableauExample
{
    /* dotnet run --project examples/TableauExample -- SERVER SITE USER PASSWORD FILE PROJECT */
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: TableauExample SERVER SITE USER PASSWORD FILE PROJECT");
                Environment.Exit(2);
            }
            tableau_controller tc = new tableau_controller(args[0], args[1], args[2], args[3]);
            Console.WriteLine("Signed in, token " + tc.tsLogin()[0]);
            if (tc.tsGetProjectIdByName(args[5]) == "")
            {
                Console.WriteLine("Added project " + tc.tsAddProject(args[5], ""));
            }
            string workbook_name = System.IO.Path.GetFileNameWithoutExtension(args[4]);
            string workbook_id = tc.tsPublishWorkbook(args[4], workbook_name, args[5]);
            Console.WriteLine("Published " + workbook_name + ": " + workbook_id);
            foreach (DataRow view in tc.tsGetViewsFromWorkbook(workbook_id).Rows)
            {
                Console.WriteLine("  view " + view["name"] + " (" + view["contentUrl"] + ")");
            }
        }
    }
}
