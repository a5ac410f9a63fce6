/*
 * Checks project create, list, lookup, update and delete through tableau_controller, and which
 * permission rows are written or removed when a user id, a group id or both are given. Each test
 * signs in as admin on the fresh server from TableauTest.
 */
using System.Data;
using System.Linq;
using System.Net;
using tableauREST9_v1;
using Xunit;

public class ProjectTests : TableauTest
{
    [Fact]
    public void ProjectsAddListUpdateDelete()
    {
        tableau_controller tc = Admin();
        string project_id = tc.tsAddProject("Finance", "Money");

        DataRow row = Assert.Single(tc.tsGetProjects().Rows.Cast<DataRow>());
        // A project row is id, name and description, in that order.
        Assert.Equal(new object[] { project_id, "Finance", "Money" }, row.ItemArray);
        Assert.Equal(project_id, tc.tsGetProjectIdByName("Finance"));
        Assert.Equal("Finance", tc.tsGetProjectNameById(project_id));

        tc.tsUpdateProject(project_id, "Budget", "Plans");
        Assert.Equal(new object[] { project_id, "Budget", "Plans" }, tc.tsGetProjects().Rows[0].ItemArray);

        tc.tsDeleteProject(project_id);
        Assert.Empty(tc.tsGetProjects().Rows);
        // A delete that the server refuses is not taken as done.
        Assert.Throws<WebException>(() => tc.tsDeleteProject(project_id));
    }

    [Fact]
    public void ProjectPermissionsAddListDelete()
    {
        tableau_controller tc = Admin();
        string project_id = tc.tsAddProject("Finance", "");
        string user_id = tc.tsAddUserToSite("jane", "Publisher");
        tc.tsAddGroup("Sales");
        string group_id = tc.tsGetGroupIdByName("Sales");

        // Three grants build the list that the asserts read in insertion order: user Read Allow,
        // user Write Deny, then group Read Allow.
        tc.tsAddProjectPermission(project_id, user_id, "", "Read", "Allow");
        tc.tsAddProjectPermission(project_id, user_id, "", "Write", "Deny");
        // The group wins when both ids are given.
        tc.tsAddProjectPermission(project_id, user_id, group_id, "Read", "Allow");

        DataTable permissions = tc.tsGetPermissionsFromProject(project_id);
        Assert.Equal(new[] { "Read", "Write", "Read" }, permissions.Rows.Cast<DataRow>().Select(r => (string)r["capability_name"]));
        // The publisher column holds the project name, Finance, on every row.
        Assert.All(permissions.Rows.Cast<DataRow>(), r => Assert.Equal("Finance", r["publisher"]));
        Assert.Equal(new object[] { project_id, "Finance", user_id, "", "Write", "Deny" }, permissions.Rows[1].ItemArray);
        Assert.Equal(new object[] { project_id, "Finance", "", group_id, "Read", "Allow" }, permissions.Rows[2].ItemArray);

        // The user wins when both ids are given.
        tc.tsDeleteProjectPermission(project_id, group_id, user_id, "Read", "Allow");
        permissions = tc.tsGetPermissionsFromProject(project_id);
        // Only the user's Read Allow went, so two rows remain and the user's Write Deny is now
        // first.
        Assert.Equal(2, permissions.Rows.Count);
        Assert.Equal(user_id, permissions.Rows[0]["user_id"]);
        Assert.Equal("Write", permissions.Rows[0]["capability_name"]);

        // With only the group id given, the group's Read Allow is removed and a single row is
        // left.
        tc.tsDeleteProjectPermission(project_id, group_id, "", "Read", "Allow");
        Assert.Single(tc.tsGetPermissionsFromProject(project_id).Rows.Cast<DataRow>());
    }
}
