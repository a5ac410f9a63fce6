/*
 * Runs sync_core end to end. A SqlServer from SqlStub serves a table of user and group names, and
 * sync_core reads it and adds the groups and users to the Tableau server that TableauTest starts.
 * The log string that getSQLUsers returns is checked for each case: a live run, test switch "1", a
 * missing database and a wrong Tableau password. The constructor and Dispose start and stop the
 * SQL server around each test.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SQL_Sync_Core;
using SqlStub;
using tableauREST9_v1;
using Xunit;

public class SyncTests : TableauTest
{
    /// <summary>
    /// Four rows: two groups with two users each and alice in both, which the membership and count
    /// checks rely on.
    /// </summary>
    private const string script = "CREATE TABLE sync_users (user_name TEXT, group_name TEXT);\n"
        + "INSERT INTO sync_users VALUES ('alice', 'Finance'), ('bob', 'Finance'), ('alice', 'Sales'), ('carol', 'Sales');\n";
    private const string query = "SELECT user_name**--||--** group_name*-|-*FROM sync_users ORDER BY group_name, user_name";
    /// <summary>
    /// One block per group, in which each header is followed by its users in query order, with
    /// every line ending in \r\n.
    /// </summary>
    private const string expected_log = "************\r\nGROUP [Add/Update]: Finance\r\n      USER [Add/Update]: alice\r\n      USER [Add/Update]: bob\r\n"
        + "************\r\nGROUP [Add/Update]: Sales\r\n      USER [Add/Update]: alice\r\n      USER [Add/Update]: carol\r\n";

    private readonly SqlServer sql_server;
    private readonly string sql_address;

    public SyncTests()
    {
        // The script is written as sync.sql into the folder that the SqlServer below is given.
        File.WriteAllText(Path.Combine(temp_folder, "sync.sql"), script);
        int port = FreePort();
        sql_server = new SqlServer(temp_folder, port);
        sql_server.Start();
        // Host and port joined by a comma, the form that the connection error in the log repeats.
        sql_address = "127.0.0.1," + port;
    }

    /// <summary>
    /// Stops the SQL server before the base class stops the Tableau server and deletes temp_folder.
    /// </summary>
    public override void Dispose()
    {
        sql_server.Stop();
        base.Dispose();
    }

    /* The settings row as the program around sync_core loads it: 18 string columns */
    private string Sync(string test_switch, string database = "sync", string password = "secret")
    {
        DataTable settings = new DataTable();
        for (int i = 0; i < 18; i++)
        {
            settings.Columns.Add("setting" + i, typeof(string));
        }
        // Column positions matter: 0 is the server URL, 1 the user, 2 the password, 8 the test
        // switch, 9 the database, 10 the SQL address and 17 the query. The rest are empty.
        settings.Rows.Add(server_url, "admin", password, "", "", "", "", "", test_switch, database, sql_address, "", "", "", "", "", "", query);
        return new sync_core(temp_folder, settings).getSQLUsers();
    }

    private string[] Members(tableau_controller tc, string group_name)
    {
        // Names are sorted, so the asserts do not depend on the order in which the server lists
        // members.
        return tc.tsGetUsersFromGroup(tc.tsGetGroupIdByName(group_name)).Rows.Cast<DataRow>().Select(r => (string)r["name"]).OrderBy(n => n).ToArray();
    }

    [Fact]
    public void LiveSyncAddsGroupsAndUsersOnce()
    {
        tableau_controller tc = Admin();

        Assert.Equal(expected_log, Sync("0"));
        Assert.Equal(new[] { "alice", "bob" }, Members(tc, "Finance"));
        Assert.Equal(new[] { "alice", "carol" }, Members(tc, "Sales"));

        // A second run logs the same lines but adds nothing: there are still 2 groups and 4 users,
        // admin plus alice, bob and carol.
        Assert.Equal(expected_log, Sync("0"));
        Assert.Equal(2, tc.tsGetGroupsFromSite().Rows.Count);
        Assert.Equal(4, tc.tsGetUsersFromSite().Rows.Count);
        Assert.Equal(new[] { "alice", "bob" }, Members(tc, "Finance"));
    }

    [Fact]
    public void TestModeOnlyLogs()
    {
        Assert.Equal(expected_log, Sync("1"));

        tableau_controller tc = Admin();
        Assert.Empty(tc.tsGetGroupsFromSite().Rows);
        // The single user is admin.
        Assert.Single(tc.tsGetUsersFromSite().Rows.Cast<DataRow>());
    }

    [Fact]
    public void UnknownDatabaseLogsSqlFailure()
    {
        string log = Sync("0", "nothing");

        Assert.StartsWith("ERROR: Failed to connect to SQL Server: " + sql_address + " (", log);
        Assert.Contains("Cannot open database \"nothing\"", log);
        Assert.EndsWith(")\r\n", log);
    }

    [Fact]
    public void WrongTableauPasswordLogsErrorForEachRow()
    {
        string log = Sync("0", "sync", "wrong");

        // Each of the four rows logs one error line. Removing those lines leaves exactly
        // expected_log, so the group and user lines are still written.
        Assert.Equal(4, Regex.Matches(log, "--ERROR-- ").Count);
        Assert.Contains("--ERROR-- carol: The remote server returned an error: (401) Unauthorized.\r\n", log);
        Assert.Equal(expected_log, Regex.Replace(log, "--ERROR-- .*\r\n", ""));
    }
}
