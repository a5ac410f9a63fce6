// Stand-in for Tableau Server, not the real product: sign-in and the site routes.
using System;
using System.Xml;

namespace TableauStub
{
    public partial class TableauServer
    {
        private void add_site_routes()
        {
            add_route("POST", "auth/signin", sign_in, true);
            add_route("GET", "sites", call =>
            {
                XmlElement list = add(call.response, "sites");
                foreach (ts_site site in sites)
                {
                    write_site(list, site);
                }
            });
            add_route("POST", "sites", call =>
            {
                XmlElement request = call.request_element("site");
                string site_name = request.GetAttribute("name");
                string content_url = request.GetAttribute("contentUrl");
                if (sites.Exists(s => s.name == site_name || s.content_url == content_url))
                {
                    throw new ts_fault(409, "409001", "Conflict: the site name or contentUrl is taken");
                }
                write_site(call.response, add_site(site_name, content_url));
            });
            // Update Site is a PUT on Tableau Server; this stub registers it as POST and stores
            // every non-empty attribute of the request, whatever its name.
            add_route("POST", "sites/{site}", call =>
            {
                ts_site site = call.site;
                foreach (XmlAttribute attribute in call.request_element("site").Attributes)
                {
                    if (attribute.Value.Length > 0)
                    {
                        site.attributes[attribute.Name] = attribute.Value;
                    }
                }
                write_site(call.response, site);
            });
            add_route("DELETE", "sites/{site}", call => sites.Remove(call.site));
        }

        /* A new site, with the admin as its server administrator */
        private ts_site add_site(string site_name, string content_url)
        {
            ts_site site = new ts_site(site_name, content_url);
            ts_user admin = new ts_user();
            admin.name = admin_name;
            admin.password = admin_password;
            admin.site_role = "ServerAdministrator";
            site.users.Add(admin);
            sites.Add(site);
            return site;
        }

        private static void write_site(XmlNode parent, ts_site site)
        {
            XmlElement element = add(parent, "site");
            foreach (var attribute in site.attributes)
            {
                element.SetAttribute(attribute.Key, attribute.Value);
            }
        }

        /* A user signs in to a site it belongs to, with the password set for it */
        private void sign_in(ts_call call)
        {
            XmlElement credentials = call.request_element("credentials");
            string content_url = ((XmlElement)credentials.GetElementsByTagName("site")[0])?.GetAttribute("contentUrl") ?? "";
            ts_site site = find(sites, s => s.content_url == content_url, "site " + content_url);
            ts_user user = site.users.Find(u => u.name == credentials.GetAttribute("name"));
            if (user == null || user.password == null || user.password != credentials.GetAttribute("password"))
            {
                throw new ts_fault(401, "401001", "Signin Error: wrong name or password");
            }
            user.last_login = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string token = Guid.NewGuid().ToString("N");
            // Tokens in this stub never expire, whereas Tableau Server ends a session after a
            // period of time.
            tokens[token] = user;
            XmlElement reply = add(call.response, "credentials", "token", token);
            add(reply, "site", "id", site.id, "contentUrl", site.content_url);
            add(reply, "user", "id", user.id);
        }
    }
}
