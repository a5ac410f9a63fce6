/*
 * Checks the user and group calls of tableau_controller. These cover adding users with or without
 * details, lookups by name and id, updates, removal from the site, groups and membership. An
 * unknown name or id must look up as an empty string. Each test signs in as admin on the fresh
 * server from TableauTest.
 */
using System.Collections;
using System.Linq;
using System.Data;
using tableauREST9_v1;
using Xunit;

public class UserTests : TableauTest
{
    [Fact]
    public void UsersListAndLookUp()
    {
        tableau_controller tc = Admin();
        // Arguments are name, full name, email, password and site role; the password is used below
        // to sign in as jane.
        tc.tsAddUser("jane", "Jane Doe", "jane@example.com", "pw1", "Publisher");
        string user_id = tc.tsGetUserIdByName("jane");

        DataRow row = Assert.Single(tc.tsGetUsersFromSite().Select("name = 'jane'"));
        Assert.Equal(user_id, row["id"]);
        Assert.Equal("Publisher", row["siteRole"]);
        Assert.Equal("jane", tc.tsGetUserNameById(user_id));
        ArrayList user = tc.tsGetUserById(user_id);
        // A user comes back as id, name, site role, a fourth field that is empty before jane signs
        // in, and full name.
        Assert.Equal(new object[] { user_id, "jane", "Publisher", "", "Jane Doe" }, user.ToArray());

        ArrayList login = new tableau_controller(server_url, "", "jane", "pw1").tsLogin();
        Assert.Equal(user_id, login[2]);
        // After jane's sign-in the fourth field is no longer empty.
        Assert.NotEqual("", tc.tsGetUserById(user_id)[3]);
    }

    [Fact]
    public void UsersChange()
    {
        tableau_controller tc = Admin();
        // tsAddUserToSite returns the new id, which tsAddUserToGroup takes after the group id.
        string user_id = tc.tsAddUserToSite("jane", "Publisher");
        tc.tsAddGroup("Sales");
        string group_id = tc.tsGetGroupIdByName("Sales");
        tc.tsAddUserToGroup(group_id, user_id);

        tc.tsUpdateUser(user_id, "Jane Roe", "jane@example.com", "pw2", "Viewer");
        ArrayList user = tc.tsGetUserById(user_id);
        Assert.Equal("Viewer", user[2]);
        Assert.Equal("Jane Roe", user[4]);
        // Adding an existing name returns the same id and changes the site role to Interactor
        // instead of making a second user.
        Assert.Equal(user_id, tc.tsAddUserToSite("jane", "Interactor"));
        Assert.Equal("Interactor", tc.tsGetUserById(user_id)[2]);

        tc.tsDeleteUserFromSite(user_id);
        Assert.Equal("", tc.tsGetUserIdByName("jane"));
        // Removing the user from the site also removes them from Sales.
        Assert.Empty(tc.tsGetUsersFromGroup(group_id).Rows);
    }

    [Fact]
    public void GroupsAddListLookUp()
    {
        tableau_controller tc = Admin();
        tc.tsAddGroup("Sales");
        // The second add of Sales makes no second group.
        tc.tsAddGroup("Sales");

        DataRow row = Assert.Single(tc.tsGetGroupsFromSite().Rows.Cast<DataRow>());
        Assert.Equal("Sales", row["name"]);
        Assert.Equal(row["id"], tc.tsGetGroupIdByName("Sales"));
        Assert.Equal("Sales", tc.tsGetGroupNameById((string)row["id"]));
    }

    [Fact]
    public void GroupMembersAddListDelete()
    {
        tableau_controller tc = Admin();
        string user_id = tc.tsAddUserToSite("jane", "Publisher");
        tc.tsAddGroup("Sales");
        string group_id = tc.tsGetGroupIdByName("Sales");

        tc.tsAddUserToGroup(group_id, user_id);
        // Adding the same member twice leaves one membership row.
        tc.tsAddUserToGroup(group_id, user_id);
        DataRow member = Assert.Single(tc.tsGetUsersFromGroup(group_id).Rows.Cast<DataRow>());
        Assert.Equal(user_id, member["id"]);
        Assert.Equal("jane", member["name"]);

        // The delete takes the user id first, the reverse of the add call, and the user stays on
        // the site.
        tc.tsDeleteUserFromGroup(user_id, group_id);
        Assert.Empty(tc.tsGetUsersFromGroup(group_id).Rows);
        Assert.Equal(user_id, tc.tsGetUserIdByName("jane"));
    }

    [Fact]
    public void UnknownNamesAndIdsLookUpAsEmpty()
    {
        tableau_controller tc = Admin();

        Assert.Equal("", tc.tsGetUserIdByName("nobody"));
        Assert.Equal("", tc.tsGetUserNameById("no-id"));
        Assert.Equal("", tc.tsGetGroupIdByName("nobody"));
        Assert.Equal("", tc.tsGetGroupNameById("no-id"));
        Assert.Equal("", tc.tsGetProjectIdByName("nothing"));
        Assert.Equal("", tc.tsGetProjectNameById("no-id"));
        Assert.Equal("", tc.tsGetSiteIdByName("nowhere"));
        Assert.Equal("", tc.tsGetSiteNameById("no-id"));
    }
}
