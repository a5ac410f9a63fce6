// Stand-in for Tableau Server, not the real product: the project routes and the permission routes
// that projects, workbooks and data sources share.
using System;
using System.Collections.Generic;
using System.Xml;

namespace TableauStub
{
    public partial class TableauServer
    {
        private void add_project_routes()
        {
            add_route("GET", "sites/{site}/projects", call =>
            {
                XmlElement list = add(call.response, "projects");
                foreach (ts_project project in call.site.projects)
                {
                    write_project(list, project);
                }
            });
            add_route("POST", "sites/{site}/projects", call =>
            {
                XmlElement request = call.request_element("project");
                if (call.site.projects.Exists(p => p.name == request.GetAttribute("name")))
                {
                    throw new ts_fault(409, "409006", "Conflict: the project name is taken");
                }
                ts_project project = new ts_project();
                call.site.projects.Add(project);
                update_project(call, project, request);
            });
            add_route("POST", "sites/{site}/projects/{id}", call => update_project(call, find_project(call.site, call.args["id"]), call.request_element("project")));
            add_route("DELETE", "sites/{site}/projects/{id}", call =>
            {
                ts_project project = find_project(call.site, call.args["id"]);
                call.site.projects.Remove(project);
                call.site.workbooks.RemoveAll(w => w.project == project);
                call.site.datasources.RemoveAll(d => d.project == project);
            });
            add_permission_routes("projects", "project", (site, id) => find_project(site, id));
        }

        private static ts_project find_project(ts_site site, string project_id)
        {
            return find(site.projects, p => p.id == project_id, "project " + project_id);
        }

        private static void update_project(ts_call call, ts_project project, XmlElement request)
        {
            project.name = request.GetAttribute("name");
            project.description = request.GetAttribute("description");
            write_project(call.response, project);
        }

        private static void write_project(XmlNode parent, ts_project project)
        {
            add(parent, "project", "id", project.id, "name", project.name, "description", project.description);
        }

        /* The permission routes of one KIND (projects, workbooks, datasources) and its element name */
        private void add_permission_routes(string kind, string element_name, Func<ts_site, string, ts_item> lookup)
        {
            string path = "sites/{site}/" + kind + "/{id}/permissions";
            add_route("GET", path, call => write_permissions(call, element_name, lookup(call.site, call.args["id"])));
            // One mode is kept per grantee and capability name.
            add_route("POST", path, call =>
            {
                ts_item item = lookup(call.site, call.args["id"]);
                XmlElement grantee = (XmlElement)call.request_element("granteeCapabilities").FirstChild;
                string grantee_id = grantee.GetAttribute("id");
                if (grantee.Name == "user")
                {
                    find_user(call, grantee_id);
                }
                else
                {
                    find(call.site.groups, g => g.id == grantee_id, "group " + grantee_id);
                }
                foreach (XmlElement capability in ((XmlElement)grantee.ParentNode).GetElementsByTagName("capability"))
                {
                    item.grants.RemoveAll(g => g.grantee_kind == grantee.Name && g.grantee_id == grantee_id && g.name == capability.GetAttribute("name"));
                    ts_grant grant = new ts_grant();
                    grant.grantee_kind = grantee.Name;
                    grant.grantee_id = grantee_id;
                    grant.name = capability.GetAttribute("name");
                    grant.mode = capability.GetAttribute("mode");
                    item.grants.Add(grant);
                }
                write_permissions(call, element_name, item);
            });
            foreach (string grantee_kind in new string[] { "user", "group" })
            {
                add_route("DELETE", path + "/" + grantee_kind + "s/{grantee}/{name}/{mode}", call =>
                {
                    ts_item item = lookup(call.site, call.args["id"]);
                    int removed = item.grants.RemoveAll(g => g.grantee_kind == grantee_kind && g.grantee_id == call.args["grantee"] && g.name == call.args["name"] && g.mode == call.args["mode"]);
                    if (removed == 0)
                    {
                        throw ts_fault.not_found("permission " + call.args["name"] + " " + call.args["mode"]);
                    }
                });
            }
        }

        /* The item, then one granteeCapabilities per grantee with all its capabilities */
        private static void write_permissions(ts_call call, string element_name, ts_item item)
        {
            XmlElement permissions = add(call.response, "permissions");
            add(permissions, element_name, "id", item.id, "name", item.name);
            Dictionary<string, XmlElement> capabilities = new Dictionary<string, XmlElement>();
            foreach (ts_grant grant in item.grants)
            {
                string grantee_key = grant.grantee_kind + "/" + grant.grantee_id;
                if (!capabilities.ContainsKey(grantee_key))
                {
                    XmlElement grantee = add(permissions, "granteeCapabilities");
                    add(grantee, grant.grantee_kind, "id", grant.grantee_id);
                    capabilities[grantee_key] = add(grantee, "capabilities");
                }
                add(capabilities[grantee_key], "capability", "name", grant.name, "mode", grant.mode);
            }
        }
    }
}
