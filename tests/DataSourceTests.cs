/*
 * Exercises the data source calls of tableau_controller against the server that TableauTest starts
 * for each test. It covers publishing plain .tds text or zipped .tdsx files, listing, lookups by
 * name and id, download, update, delete and permissions. The constructor signs in as admin and
 * creates the Finance project, which every publish here targets. xUnit builds a new instance for
 * every Fact, so each test starts from a fresh server and temp folder with an empty site.
 */
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using tableauREST9_v1;
using Xunit;

public class DataSourceTests : TableauTest
{
    /// <summary>
    /// Plain .tds XML with one postgres connection, whose class is what the listing reports as the
    /// type. The download test expects these exact characters back with one newline appended.
    /// </summary>
    private const string datasource_text = "<?xml version='1.0' encoding='utf-8' ?>\n<datasource version='18.1'>\n"
        + "  <connection class='postgres' server='db.example.com' port='5432' username='reader' dbname='orders' />\n</datasource>";

    /// <summary>
    /// Admin controller shared by the helpers and tests of one instance.
    /// </summary>
    private readonly tableau_controller tc;

    public DataSourceTests()
    {
        tc = Admin();
        tc.tsAddProject("Finance", "");
    }

    /// <summary>
    /// Rewrites Orders.tds, then publishes it as Orders into Finance with connection user loader,
    /// password pw and the string "true". The result is the controller's status string, which the
    /// tests compare to "success".
    /// </summary>
    private string PublishOrders()
    {
        return tc.tsPublishDataSource(WriteFile("Orders.tds", datasource_text), "Orders", "Finance", "loader", "pw", "true");
    }

    [Fact]
    public void PublishListsTypeAndReplacesSameName()
    {
        Assert.Equal("success", PublishOrders());
        // Publishing the same name a second time must overwrite, so the listing below still holds
        // exactly one row.
        Assert.Equal("success", PublishOrders());

        DataRow row = Assert.Single(tc.tsGetDataSources().Rows.Cast<DataRow>());
        Assert.Equal("Orders", row["name"]);
        Assert.Equal("postgres", row["type"]);
        // The connection credentials given go with the data source.
        ArrayList login = tc.tsLogin();
        // Fetches the connections with a raw GET built from the token in login[0] and the site id
        // in login[1].
        string connections = tableau_controller.tsWebRequest(server_url + "/api/2.0/sites/" + login[1] + "/datasources/" + row["id"] + "/connections", "GET", "", (string)login[0]);
        Assert.Contains("userName=\"loader\"", connections);
    }

    [Fact]
    public void PublishOver60MBGoesThroughUploadSession()
    {
        // Zips the .tds as Big.tdsx, then MakeLarge pads the zip past 60,000,000 bytes, the size
        // the test name ties to the upload session. The check itself is a byte-for-byte round
        // trip.
        string zip_path = WriteFile("Big.tds", datasource_text, "Big.tdsx");
        MakeLarge(zip_path);

        Assert.Equal("success", tc.tsPublishDataSource(zip_path, "Big", "Finance", "reader", "pw", "true"));
        string saved = tc.tsDownloadDataSource("Big", Directory.CreateDirectory(Path.Combine(temp_folder, "saved")).FullName);
        Assert.Equal(File.ReadAllBytes(zip_path), File.ReadAllBytes(saved));
    }

    [Fact]
    public void DataSourcesListAndLookUp()
    {
        PublishOrders();
        // The id cell comes back as object, hence the cast.
        string datasource_id = (string)Assert.Single(tc.tsGetDataSources().Rows.Cast<DataRow>())["id"];

        Assert.Equal(datasource_id, tc.tsGetDataSourceIdByName("Orders"));
        Assert.Equal("Orders", tc.tsGetDataSourceNameById(datasource_id));
        // An unknown name or id gives an empty string, not null or an exception.
        Assert.Equal("", tc.tsGetDataSourceIdByName("Nothing"));
        Assert.Equal("", tc.tsGetDataSourceNameById("no-id"));
    }

    [Fact]
    public void DownloadSavesIntoFolderWithUploadedName()
    {
        string save_path = Directory.CreateDirectory(Path.Combine(temp_folder, "saved")).FullName;
        string tdsx_path = WriteFile("Packed.tds", datasource_text, "Packed.tdsx");
        // Published with empty credentials and "false"; only the downloaded file name and bytes
        // are checked.
        tc.tsPublishDataSource(tdsx_path, "Packed", "Finance", "", "", "false");
        PublishOrders();

        string saved = tc.tsDownloadDataSource("Packed", save_path);
        // The saved file keeps the uploaded file name and extension, Packed.tdsx, not the data
        // source name.
        Assert.Equal(Path.Combine(save_path, "Packed.tdsx"), saved);
        Assert.Equal(File.ReadAllBytes(tdsx_path), File.ReadAllBytes(saved));
        saved = tc.tsDownloadDataSource("Orders", save_path);
        Assert.Equal(Path.Combine(save_path, "Orders.tds"), saved);
        // The .tds comes back with one Environment.NewLine appended, so the expected text adds it
        // too.
        Assert.Equal(datasource_text + System.Environment.NewLine, File.ReadAllText(saved));
    }

    [Fact]
    public void UpdateRenamesAndMovesAndDeleteRemoves()
    {
        PublishOrders();
        string datasource_id = tc.tsGetDataSourceIdByName("Orders");
        string other_project_id = tc.tsAddProject("Archive", "");

        // Arguments are id, new name, new project id and owner id; the owner stays admin.
        tc.tsUpdateDataSource(datasource_id, "Old Orders", other_project_id, tc.tsGetUserIdByName("admin"));
        Assert.Equal("Old Orders", tc.tsGetDataSourceNameById(datasource_id));
        // Deleting a project removes what it holds, so the data source has left Finance.
        tc.tsDeleteProject(tc.tsGetProjectIdByName("Finance"));
        // The id is still found under the new name after Finance is gone, which shows that the
        // move to Archive took effect.
        Assert.Equal(datasource_id, tc.tsGetDataSourceIdByName("Old Orders"));

        tc.tsDeleteDataSource(datasource_id);
        Assert.Empty(tc.tsGetDataSources().Rows);
    }

    [Fact]
    public void PermissionsAddListDelete()
    {
        PublishOrders();
        string datasource_id = tc.tsGetDataSourceIdByName("Orders");
        tc.tsAddGroup("Sales");
        string group_id = tc.tsGetGroupIdByName("Sales");

        tc.tsAddDataSourcePermission(datasource_id, "", group_id, "Connect", "Allow");
        // A permission row is data source id, name, user id, group id, capability and mode, with
        // an empty user id kept as an empty string.
        Assert.Equal(new object[] { datasource_id, "Orders", "", group_id, "Connect", "Allow" }, Assert.Single(tc.tsGetPermissionsFromDataSource(datasource_id).Rows.Cast<DataRow>()).ItemArray);

        // The delete takes the group id before the user id, the reverse of the add call.
        tc.tsDeleteDataSourcePermission(datasource_id, group_id, "", "Connect", "Allow");
        Assert.Empty(tc.tsGetPermissionsFromDataSource(datasource_id).Rows);
    }
}
