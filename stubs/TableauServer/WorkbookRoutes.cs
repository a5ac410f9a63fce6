// Stand-in for Tableau Server, not the real product: the workbook, view, tag and favourite routes.
using System.Collections.Generic;
using System.Xml;

namespace TableauStub
{
    public partial class TableauServer
    {
        private void add_workbook_routes()
        {
            add_route("POST", "sites/{site}/workbooks", call => write_workbook(call.response, publish(call, "workbook", call.site.workbooks)));
            add_route("GET", "sites/{site}/users/{id}/workbooks", call =>
            {
                ts_user user = find_user(call, call.args["id"]);
                XmlElement list = add(call.response, "workbooks");
                foreach (ts_content workbook in call.site.workbooks.FindAll(w => w.owner_id == user.id))
                {
                    write_workbook(list, workbook);
                }
            });
            add_route("GET", "sites/{site}/workbooks/{id}", call => write_workbook(call.response, find_workbook(call.site, call.args["id"])));
            // Values left empty keep what the workbook had.
            add_route("POST", "sites/{site}/workbooks/{id}", call =>
            {
                // Update Workbook is a PUT on Tableau Server; this stub registers it as POST.
                ts_content workbook = find_workbook(call.site, call.args["id"]);
                XmlElement request = call.request_element("workbook");
                update_content(call, workbook, request);
                if (request.GetAttribute("showTabs").Length > 0)
                {
                    workbook.show_tabs = request.GetAttribute("showTabs");
                }
                write_workbook(call.response, workbook);
            });
            add_route("DELETE", "sites/{site}/workbooks/{id}", call => call.site.workbooks.Remove(find_workbook(call.site, call.args["id"])));
            add_route("GET", "sites/{site}/workbooks/{id}/content", call => send_file(call, find_workbook(call.site, call.args["id"])));
            add_route("GET", "sites/{site}/workbooks/{id}/connections", call => write_connections(call.response, find_workbook(call.site, call.args["id"])));
            // Tableau Server takes PUT here and changes only the attributes given; this stub takes
            // POST and overwrites all four fields, an absent attribute with an empty string.
            add_route("POST", "sites/{site}/workbooks/{id}/connections/{connection}", call =>
            {
                ts_content workbook = find_workbook(call.site, call.args["id"]);
                ts_connection connection = find(workbook.connections, c => c.id == call.args["connection"], "connection " + call.args["connection"]);
                XmlElement request = call.request_element("connection");
                connection.server_address = request.GetAttribute("serverAddress");
                connection.server_port = request.GetAttribute("serverPort");
                connection.user_name = request.GetAttribute("userName");
                connection.password = request.GetAttribute("password");
                write_connection(call.response, connection);
            });
            add_route("GET", "sites/{site}/workbooks/{id}/views", call =>
            {
                ts_content workbook = find_workbook(call.site, call.args["id"]);
                XmlElement list = add(call.response, "views");
                foreach (ts_view view in workbook.views)
                {
                    add(list, "view", "id", view.id, "name", view.name, "contentUrl", content_url(workbook.name) + "/sheets/" + content_url(view.name));
                }
            });
            // Add Tags to Workbook is a PUT on Tableau Server; this stub registers it as POST.
            add_route("POST", "sites/{site}/workbooks/{id}/tags", call =>
            {
                ts_content workbook = find_workbook(call.site, call.args["id"]);
                foreach (XmlElement tag in call.request_element("tags").GetElementsByTagName("tag"))
                {
                    if (!workbook.tags.Contains(tag.GetAttribute("name")))
                    {
                        workbook.tags.Add(tag.GetAttribute("name"));
                    }
                }
                XmlElement list = add(call.response, "tags");
                foreach (string tag in workbook.tags)
                {
                    add(list, "tag", "name", tag);
                }
            });
            add_route("DELETE", "sites/{site}/workbooks/{id}/tags/{tag}", call =>
            {
                if (!find_workbook(call.site, call.args["id"]).tags.Remove(call.args["tag"]))
                {
                    throw ts_fault.not_found("tag " + call.args["tag"]);
                }
            });
            add_permission_routes("workbooks", "workbook", find_workbook);

            // Adding a favourite is a PUT on Tableau Server; this stub registers it as POST.
            add_route("POST", "sites/{site}/favorites/{id}", call =>
            {
                List<ts_favorite> favorites = find_favorites(call);
                XmlElement request = call.request_element("favorite");
                ts_favorite favorite = new ts_favorite();
                favorite.label = request.GetAttribute("label");
                favorite.kind = request.FirstChild.Name;
                favorite.id = ((XmlElement)request.FirstChild).GetAttribute("id");
                if (favorite.kind == "workbook")
                {
                    find_workbook(call.site, favorite.id);
                }
                else if (!call.site.workbooks.Exists(w => w.views.Exists(v => v.id == favorite.id)))
                {
                    throw ts_fault.not_found("view " + favorite.id);
                }
                favorites.RemoveAll(f => f.kind == favorite.kind && f.id == favorite.id);
                favorites.Add(favorite);
                XmlElement list = add(call.response, "favorites");
                foreach (ts_favorite listed in favorites)
                {
                    add(add(list, "favorite", "label", listed.label), listed.kind, "id", listed.id);
                }
            });
            foreach (string kind in new string[] { "workbook", "view" })
            {
                add_route("DELETE", "sites/{site}/favorites/{id}/" + kind + "s/{item}", call =>
                {
                    if (find_favorites(call).RemoveAll(f => f.kind == kind && f.id == call.args["item"]) == 0)
                    {
                        throw ts_fault.not_found("favorite " + call.args["item"]);
                    }
                });
            }
        }

        private static ts_content find_workbook(ts_site site, string workbook_id)
        {
            return find(site.workbooks, w => w.id == workbook_id, "workbook " + workbook_id);
        }

        /* The favourites of the user in the path */
        private static List<ts_favorite> find_favorites(ts_call call)
        {
            ts_user user = find_user(call, call.args["id"]);
            if (!call.site.favorites.ContainsKey(user.id))
            {
                call.site.favorites[user.id] = new List<ts_favorite>();
            }
            return call.site.favorites[user.id];
        }

        /* Moves the workbook or data source to the project and owner given, where given */
        private static void update_content(ts_call call, ts_content content, XmlElement request)
        {
            foreach (XmlElement child in request.ChildNodes)
            {
                string child_id = child.GetAttribute("id");
                if (child.Name == "project" && child_id.Length > 0)
                {
                    content.project = find_project(call.site, child_id);
                }
                if (child.Name == "owner" && child_id.Length > 0)
                {
                    content.owner_id = find_user(call, child_id).id;
                }
            }
        }

        private static void send_file(ts_call call, ts_content content)
        {
            call.file_bytes = content.data;
            call.file_name = content.file_name;
        }

        private static string content_url(string name)
        {
            return name.Replace(" ", "");
        }

        private static void write_workbook(XmlNode parent, ts_content workbook)
        {
            XmlElement element = add(parent, "workbook", "id", workbook.id, "name", workbook.name, "contentUrl", content_url(workbook.name), "showTabs", workbook.show_tabs);
            add(element, "project", "id", workbook.project.id, "name", workbook.project.name);
            add(element, "owner", "id", workbook.owner_id);
        }

        /* Attributes without a value are left out */
        private static void write_connections(XmlNode parent, ts_content content)
        {
            XmlElement list = add(parent, "connections");
            foreach (ts_connection connection in content.connections)
            {
                write_connection(list, connection);
            }
        }

        private static void write_connection(XmlNode parent, ts_connection connection)
        {
            add(parent, "connection", "id", connection.id, "type", connection.type, "serverAddress", empty_as_null(connection.server_address), "serverPort", empty_as_null(connection.server_port), "userName", empty_as_null(connection.user_name));
        }

        private static string empty_as_null(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
