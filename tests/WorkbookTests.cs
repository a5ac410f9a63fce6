/*
 * Tests the workbook calls of tableau_controller. These cover publishing .twb text and padded
 * .twbx zips into Finance, listing and lookups, download, moving and deleting, connections, views,
 * permissions, tags and favorites. The constructor signs in as admin and keeps the Finance id,
 * which the row checks compare with. Most tests begin with PublishSales, whose plain publish
 * returns the workbook id.
 */
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using tableauREST9_v1;
using Xunit;

public class WorkbookTests : TableauTest
{
    /// <summary>
    /// One sqlserver connection and two worksheets; the connection and view tests read these values
    /// back.
    /// </summary>
    private const string workbook_text = "<?xml version='1.0' encoding='utf-8' ?>\n<workbook version='18.1'>\n"
        + "  <datasources><datasource name='sales'><connection class='sqlserver' server='db.example.com' port='1433' username='reader' dbname='sales' /></datasource></datasources>\n"
        + "  <worksheets><worksheet name='By Region' /><worksheet name='Trend' /></worksheets>\n</workbook>";

    private readonly tableau_controller tc;
    private readonly string project_id;

    public WorkbookTests()
    {
        tc = Admin();
        project_id = tc.tsAddProject("Finance", "");
    }

    private string PublishSales()
    {
        // Each call rewrites Sales.twb and publishes it as Sales Report into Finance.
        return tc.tsPublishWorkbook(WriteFile("Sales.twb", workbook_text), "Sales Report", "Finance");
    }

    [Fact]
    public void PublishReturnsIdAndReplacesSameName()
    {
        string workbook_id = PublishSales();

        Assert.Equal(workbook_id, tc.tsGetWorkbookIdByName("Sales Report"));
        // Republishing the same name returns the same id and leaves one workbook.
        Assert.Equal(workbook_id, PublishSales());
        Assert.Single(tc.tsGetWorkbooksByUser("").Rows.Cast<DataRow>());
        // A project that does not exist gives a string starting with ERROR: instead of an
        // exception.
        Assert.StartsWith("ERROR:", tc.tsPublishWorkbook(WriteFile("Sales.twb", workbook_text), "Sales Report", "No Project"));
    }

    [Fact]
    public void PublishOver60MBGoesThroughUploadSession()
    {
        string zip_path = WriteFile("Big.twb", workbook_text, "Big.twbx");
        MakeLarge(zip_path);

        // The large publish returns "success" rather than an id. The download must match the
        // padded zip byte for byte, and its two worksheets still become two views.
        Assert.Equal("success", tc.tsPublishWorkbook(zip_path, "Big", "Finance"));
        string saved = tc.tsDownloadWorkbook("Big", Directory.CreateDirectory(Path.Combine(temp_folder, "saved")).FullName);
        Assert.Equal(File.ReadAllBytes(zip_path), File.ReadAllBytes(saved));
        Assert.Equal(2, tc.tsGetViewsFromWorkbook(tc.tsGetWorkbookIdByName("Big")).Rows.Count);
    }

    [Fact]
    public void WorkbooksListAndLookUp()
    {
        string workbook_id = PublishSales();
        string admin_id = tc.tsGetUserIdByName("admin");

        // A listing row is id, name, project id, project name and owner id; here the empty user
        // name and admin list the same row.
        object[] expected = { workbook_id, "Sales Report", project_id, "Finance", admin_id };
        Assert.Equal(expected, Assert.Single(tc.tsGetWorkbooksByUser("").Rows.Cast<DataRow>()).ItemArray);
        Assert.Equal(expected, Assert.Single(tc.tsGetWorkbooksByUser("admin").Rows.Cast<DataRow>()).ItemArray);
        // tsGetWorkbookById gives id, name, content URL (the name without spaces), a "true" flag,
        // project id and project name.
        Assert.Equal(new object[] { workbook_id, "Sales Report", "SalesReport", "true", project_id, "Finance" }, tc.tsGetWorkbookById(workbook_id).ToArray());
        Assert.Equal("Sales Report", tc.tsGetWorkbookNameById(workbook_id));
        Assert.Equal("", tc.tsGetWorkbookIdByName("Nothing"));
    }

    [Fact]
    public void DownloadSavesIntoFolderWithUploadedName()
    {
        string save_path = Directory.CreateDirectory(Path.Combine(temp_folder, "saved")).FullName;
        string twbx_path = WriteFile("Packed.twb", workbook_text, "Packed.twbx");
        tc.tsPublishWorkbook(twbx_path, "Packed", "Finance");
        PublishSales();

        string saved = tc.tsDownloadWorkbook("Packed", save_path);
        Assert.Equal(Path.Combine(save_path, "Packed.twbx"), saved);
        Assert.Equal(File.ReadAllBytes(twbx_path), File.ReadAllBytes(saved));
        saved = tc.tsDownloadWorkbook("Sales Report", save_path);
        // Sales Report downloads under its uploaded file name, Sales.twb.
        Assert.Equal(Path.Combine(save_path, "Sales.twb"), saved);
        Assert.Equal(workbook_text + System.Environment.NewLine, File.ReadAllText(saved));
        // An unknown name returns an empty path and throws nothing.
        Assert.Equal("", tc.tsDownloadWorkbook("Nothing", save_path));
    }

    [Fact]
    public void UpdateMovesWorkbookAndDeleteRemovesIt()
    {
        string workbook_id = PublishSales();
        string other_project_id = tc.tsAddProject("Archive", "");
        string user_id = tc.tsAddUserToSite("jane", "Publisher");

        // Arguments are id, the flag read back at index 3, project id and owner id.
        tc.tsUpdateWorkbook(workbook_id, "false", other_project_id, user_id);
        ArrayList workbook = tc.tsGetWorkbookById(workbook_id);
        Assert.Equal("false", workbook[3]);
        Assert.Equal(other_project_id, workbook[4]);
        Assert.Equal(workbook_id, Assert.Single(tc.tsGetWorkbooksByUser("jane").Rows.Cast<DataRow>())["id"]);
        // With jane as owner, her listing holds the workbook, and the empty-name listing, which
        // held it under admin, is now empty.
        Assert.Empty(tc.tsGetWorkbooksByUser("").Rows);

        tc.tsDeleteWorkbook(workbook_id);
        Assert.Empty(tc.tsGetWorkbooksByUser("jane").Rows);
    }

    [Fact]
    public void ConnectionsListAndUpdate()
    {
        string workbook_id = PublishSales();

        DataRow connection = Assert.Single(tc.tsGetWorkbookConnections(workbook_id).Rows.Cast<DataRow>());
        // Skip(1) drops the id; the rest is type, server, port and user name from workbook_text.
        Assert.Equal(new object[] { "sqlserver", "db.example.com", "1433", "reader" }, connection.ItemArray.Skip(1));

        // Arguments are connection id, workbook id, server, port, user name and password; the
        // password is not listed back.
        tc.tsUpdateWorkbookConnection((string)connection["id"], workbook_id, "db2.example.com", "1500", "writer", "pw");
        connection = Assert.Single(tc.tsGetWorkbookConnections(workbook_id).Rows.Cast<DataRow>());
        Assert.Equal(new object[] { "sqlserver", "db2.example.com", "1500", "writer" }, connection.ItemArray.Skip(1));
    }

    [Fact]
    public void ViewsComeFromTheWorksheets()
    {
        string workbook_id = PublishSales();

        DataTable views = tc.tsGetViewsFromWorkbook(workbook_id);
        Assert.Equal(new[] { "By Region", "Trend" }, views.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
        // A view content URL is the workbook and sheet names, spaces removed, joined by sheets.
        Assert.Equal("SalesReport/sheets/ByRegion", views.Rows[0]["contentUrl"]);
    }

    [Fact]
    public void PermissionsAddListDelete()
    {
        string workbook_id = PublishSales();
        string user_id = tc.tsAddUserToSite("jane", "Publisher");
        tc.tsAddGroup("Sales");
        string group_id = tc.tsGetGroupIdByName("Sales");

        tc.tsAddWorkbookPermission(workbook_id, user_id, "", "Read", "Allow");
        tc.tsAddWorkbookPermission(workbook_id, "", group_id, "Read", "Deny");
        DataTable permissions = tc.tsGetPermissionsFromWorkbook(workbook_id);
        // Rows follow insertion order: the user grant first, then the group grant.
        Assert.Equal(new object[] { workbook_id, "Sales Report", user_id, "", "Read", "Allow" }, permissions.Rows[0].ItemArray);
        Assert.Equal(new object[] { workbook_id, "Sales Report", "", group_id, "Read", "Deny" }, permissions.Rows[1].ItemArray);

        // The delete takes the group id before the user id, so the user id goes third here.
        tc.tsDeleteWorkbookPermission(workbook_id, "", user_id, "Read", "Allow");
        tc.tsDeleteWorkbookPermission(workbook_id, group_id, "", "Read", "Deny");
        Assert.Empty(tc.tsGetPermissionsFromWorkbook(workbook_id).Rows);
    }

    [Fact]
    public void TagsAddAndDelete()
    {
        string workbook_id = PublishSales();

        // tsAddWorkbookTag returns response text that lists the workbook's tags after the add.
        Assert.Contains("name=\"q1\"", tc.tsAddWorkbookTag(workbook_id, "q1"));
        tc.tsDeleteWorkbookTag(workbook_id, "q1");
        string tags = tc.tsAddWorkbookTag(workbook_id, "q2");
        Assert.Contains("name=\"q2\"", tags);
        // q1 is absent because the delete before this call took it off.
        Assert.DoesNotContain("q1", tags);
    }

    [Fact]
    public void FavoritesAddAndDelete()
    {
        string workbook_id = PublishSales();
        string view_id = (string)tc.tsGetViewsFromWorkbook(workbook_id).Rows[0]["id"];
        string user_id = tc.tsGetUserIdByName("admin");

        // Adding a favorite returns the user's favorites list, so the workbook and the view both
        // show up in one response.
        Assert.Contains(workbook_id, tc.tsAddWorkbookFavorite(workbook_id, user_id, "My workbook"));
        string favorites = tc.tsAddViewFavorite(view_id, user_id, "My view");
        Assert.Contains(workbook_id, favorites);
        Assert.Contains(view_id, favorites);

        tc.tsDeleteWorkbookFavorite(workbook_id, user_id);
        // The view favorite is added again to read the list back after the workbook favorite is
        // deleted.
        Assert.DoesNotContain(workbook_id, tc.tsAddViewFavorite(view_id, user_id, "My view"));
        tc.tsDeleteViewFavorite(view_id, user_id);
        Assert.DoesNotContain(view_id, tc.tsAddWorkbookFavorite(workbook_id, user_id, "My workbook"));
    }
}
