/*
 * Covers sign-in and site management. It checks the values tsLogin returns, refusal of a wrong
 * password, an unknown site and a host with no listener, and site add, lookup, update and delete.
 * It also checks that a taken site name is refused.
 */
using System.Collections;
using System.Data;
using System.Net;
using tableauREST9_v1;
using Xunit;

public class SiteTests : TableauTest
{
    [Fact]
    public void SignInReturnsTokenSiteAndUser()
    {
        // tsLogin returns an ArrayList of token, site id and user id, in that order.
        ArrayList login = Admin().tsLogin();

        Assert.NotEqual("", login[0]);
        Assert.Equal(Admin().tsGetSiteIdByName("Default"), login[1]);
        Assert.Equal(Admin().tsGetUserIdByName("admin"), login[2]);
    }

    [Fact]
    public void SignInRefusesWrongPasswordAndUnknownSite()
    {
        Assert.Throws<WebException>(() => new tableau_controller(server_url, "", "admin", "wrong").tsLogin());
        // A content URL that matches no site makes sign-in throw.
        Assert.Throws<WebException>(() => Admin("NoSuchSite").tsLogin());
        // No server listening: the failed connection comes out as a WebException too.
        Assert.Throws<WebException>(() => new tableau_controller("http://127.0.0.1:" + FreePort(), "", "admin", "secret").tsLogin());
    }

    [Fact]
    public void SitesAddListUpdateDelete()
    {
        tableau_controller tc = Admin();
        string site_id = tc.tsAddSite("Sales Team");

        // DataTable.Select filters on the id, because the Default site is listed too.
        DataRow row = Assert.Single(tc.tsGetSites().Select("id = '" + site_id + "'"));
        Assert.Equal("Sales Team", row["name"]);
        // The content URL is the name with the space removed: Sales Team gives SalesTeam.
        Assert.Equal("SalesTeam", row["contentUrl"]);
        Assert.Equal(site_id, tc.tsGetSiteIdByName("Sales Team"));
        Assert.Equal("Sales Team", tc.tsGetSiteNameById(site_id));
        Assert.Equal("SalesTeam", tc.tsGetSiteContentUrlByName("Sales Team"));
        // The admin signs in to every site added.
        Assert.Equal(site_id, Admin("SalesTeam").tsLogin()[1]);

        // Only the name and the seventh argument, listed as storageQuota, are given. The content
        // URL stays SalesTeam, as the check below shows.
        tc.tsUpdateSite(site_id, "Sales", "", "", "", "", "100", "");
        Assert.Equal("Sales", tc.tsGetSiteNameById(site_id));
        // The quota is read from the raw site listing XML.
        Assert.Contains("storageQuota=\"100\"", tableau_controller.tsWebRequest(server_url + "/api/2.0/sites/", "GET", "", (string)tc.tsLogin()[0]));
        Assert.Equal("SalesTeam", tc.tsGetSiteContentUrlByName("Sales"));

        tc.tsDeleteSite(site_id);
        Assert.Equal("", tc.tsGetSiteIdByName("Sales"));
        // The one row left is the Default site.
        Assert.Equal(1, tc.tsGetSites().Rows.Count);
    }

    [Fact]
    public void AddSiteRefusesTakenName()
    {
        tableau_controller tc = Admin();
        tc.tsAddSite("Sales Team");

        Assert.Throws<WebException>(() => tc.tsAddSite("Sales Team"));
        // The refused add creates nothing, so the two rows are Default and Sales Team.
        Assert.Equal(2, tc.tsGetSites().Rows.Count);
    }
}
