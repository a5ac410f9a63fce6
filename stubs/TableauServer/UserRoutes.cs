// Stand-in for Tableau Server, not the real product: the user and group routes.
using System.Xml;

namespace TableauStub
{
    public partial class TableauServer
    {
        private void add_user_routes()
        {
            // Neither this list nor the groups list writes a pagination element in this stub,
            // whereas Tableau Server pages these lists.
            add_route("GET", "sites/{site}/users", call =>
            {
                XmlElement list = add(call.response, "users");
                foreach (ts_user user in call.site.users)
                {
                    add(list, "user", "id", user.id, "name", user.name, "siteRole", user.site_role);
                }
            });
            // A name that is already a user of the site keeps its id and takes the new siteRole.
            add_route("POST", "sites/{site}/users", call =>
            {
                XmlElement request = call.request_element("user");
                ts_user user = call.site.users.Find(u => u.name == request.GetAttribute("name"));
                if (user == null)
                {
                    user = new ts_user();
                    user.name = request.GetAttribute("name");
                    call.site.users.Add(user);
                }
                user.site_role = request.GetAttribute("siteRole");
                add(call.response, "user", "id", user.id, "name", user.name, "siteRole", user.site_role);
            });
            add_route("GET", "sites/{site}/users/{id}", call => write_user(call.response, find_user(call, call.args["id"])));
            // Update User is a PUT on Tableau Server, which changes only the attributes given;
            // this stub takes POST and overwrites all four fields, an absent attribute with an
            // empty string.
            add_route("POST", "sites/{site}/users/{id}", call =>
            {
                ts_user user = find_user(call, call.args["id"]);
                XmlElement request = call.request_element("user");
                user.full_name = request.GetAttribute("fullName");
                user.email = request.GetAttribute("email");
                user.password = request.GetAttribute("password");
                user.site_role = request.GetAttribute("siteRole");
                write_user(call.response, user);
            });
            add_route("DELETE", "sites/{site}/users/{id}", call =>
            {
                ts_user user = find_user(call, call.args["id"]);
                call.site.users.Remove(user);
                foreach (ts_group group in call.site.groups)
                {
                    group.members.Remove(user);
                }
            });

            add_route("GET", "sites/{site}/groups", call =>
            {
                XmlElement list = add(call.response, "groups");
                foreach (ts_group group in call.site.groups)
                {
                    add(list, "group", "id", group.id, "name", group.name);
                }
            });
            // A name that is already a group of the site answers that group.
            add_route("POST", "sites/{site}/groups", call =>
            {
                string group_name = call.request_element("group").GetAttribute("name");
                ts_group group = call.site.groups.Find(g => g.name == group_name);
                if (group == null)
                {
                    group = new ts_group();
                    group.name = group_name;
                    call.site.groups.Add(group);
                }
                add(call.response, "group", "id", group.id, "name", group.name);
            });
            add_route("GET", "sites/{site}/groups/{group}/users", call =>
            {
                XmlElement list = add(call.response, "users");
                foreach (ts_user user in find_group(call).members)
                {
                    add(list, "user", "id", user.id, "name", user.name, "siteRole", user.site_role);
                }
            });
            add_route("POST", "sites/{site}/groups/{group}/users", call =>
            {
                ts_group group = find_group(call);
                ts_user user = find_user(call, call.request_element("user").GetAttribute("id"));
                if (!group.members.Contains(user))
                {
                    group.members.Add(user);
                }
                add(call.response, "user", "id", user.id, "name", user.name, "siteRole", user.site_role);
            });
            add_route("DELETE", "sites/{site}/groups/{group}/users/{id}", call =>
            {
                if (!find_group(call).members.Remove(find_user(call, call.args["id"])))
                {
                    throw ts_fault.not_found("group member " + call.args["id"]);
                }
            });
        }

        private static ts_user find_user(ts_call call, string user_id)
        {
            return find(call.site.users, u => u.id == user_id, "user " + user_id);
        }

        private static ts_group find_group(ts_call call)
        {
            return find(call.site.groups, g => g.id == call.args["group"], "group " + call.args["group"]);
        }

        /* fullName is always written, lastLogin once the user has signed in */
        private static void write_user(XmlNode parent, ts_user user)
        {
            add(parent, "user", "id", user.id, "name", user.name, "siteRole", user.site_role, "fullName", user.full_name, "lastLogin", user.last_login);
        }
    }
}
