// Stand-in for Tableau Server, not the real product: the data source routes.
using System.Xml;

namespace TableauStub
{
    public partial class TableauServer
    {
        private void add_datasource_routes()
        {
            add_route("GET", "sites/{site}/datasources", call =>
            {
                XmlElement list = add(call.response, "datasources");
                foreach (ts_content datasource in call.site.datasources)
                {
                    write_datasource(list, datasource);
                }
            });
            add_route("POST", "sites/{site}/datasources", call => write_datasource(call.response, publish(call, "datasource", call.site.datasources)));
            add_route("GET", "sites/{site}/datasources/{id}/connections", call => write_connections(call.response, find_datasource(call.site, call.args["id"])));
            add_route("GET", "sites/{site}/datasources/{id}/content", call => send_file(call, find_datasource(call.site, call.args["id"])));
            // Values left empty keep what the data source had.
            add_route("POST", "sites/{site}/datasources/{id}", call =>
            {
                ts_content datasource = find_datasource(call.site, call.args["id"]);
                XmlElement request = call.request_element("datasource");
                update_content(call, datasource, request);
                if (request.GetAttribute("name").Length > 0)
                {
                    datasource.name = request.GetAttribute("name");
                }
                write_datasource(call.response, datasource);
            });
            add_route("DELETE", "sites/{site}/datasources/{id}", call => call.site.datasources.Remove(find_datasource(call.site, call.args["id"])));
            add_permission_routes("datasources", "datasource", find_datasource);
        }

        private static ts_content find_datasource(ts_site site, string datasource_id)
        {
            return find(site.datasources, d => d.id == datasource_id, "data source " + datasource_id);
        }

        private static void write_datasource(XmlNode parent, ts_content datasource)
        {
            XmlElement element = add(parent, "datasource", "id", datasource.id, "name", datasource.name, "type", datasource.type);
            add(element, "project", "id", datasource.project.id, "name", datasource.project.name);
        }
    }
}
