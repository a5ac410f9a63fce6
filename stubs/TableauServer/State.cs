// Stand-in for Tableau Server, not the real product: the in-memory state it answers from.
using System;
using System.Collections.Generic;

namespace TableauStub
{
    public class ts_user
    {
        public string id = Guid.NewGuid().ToString();
        public string name, site_role, full_name = "", email = "", password, last_login;
    }

    public class ts_group
    {
        public string id = Guid.NewGuid().ToString();
        public string name;
        public List<ts_user> members = new List<ts_user>();
    }

    /* One capability granted to a user or a group */
    public class ts_grant
    {
        public string grantee_kind, grantee_id, name, mode;
    }

    /* A project, workbook or data source: what permissions are kept on */
    public class ts_item
    {
        public string id = Guid.NewGuid().ToString();
        public string name;
        public List<ts_grant> grants = new List<ts_grant>();
    }

    public class ts_project : ts_item
    {
        public string description = "";
    }

    /* A published workbook or data source, with what was read from its file */
    public class ts_content : ts_item
    {
        public ts_project project;
        public string owner_id, show_tabs = "true", type = "", file_name;
        public byte[] data;
        public List<ts_view> views = new List<ts_view>();
        public List<ts_connection> connections = new List<ts_connection>();
        public List<string> tags = new List<string>();
    }

    public class ts_view
    {
        public string id = Guid.NewGuid().ToString();
        public string name;
    }

    public class ts_connection
    {
        public string id = Guid.NewGuid().ToString();
        public string type, server_address, server_port, user_name, password;
    }

    /* kind is "workbook" or "view" */
    public class ts_favorite
    {
        public string label, kind, id;
    }

    public class ts_site
    {
        // id, name, contentUrl, adminMode and every attribute an update sets, written back as they are
        public Dictionary<string, string> attributes = new Dictionary<string, string>();
        public List<ts_user> users = new List<ts_user>();
        public List<ts_group> groups = new List<ts_group>();
        public List<ts_project> projects = new List<ts_project>();
        public List<ts_content> workbooks = new List<ts_content>();
        public List<ts_content> datasources = new List<ts_content>();
        public Dictionary<string, List<ts_favorite>> favorites = new Dictionary<string, List<ts_favorite>>();

        public string id { get { return attributes["id"]; } }
        public string name { get { return attributes["name"]; } }
        public string content_url { get { return attributes["contentUrl"]; } }

        public ts_site(string site_name, string content_url)
        {
            attributes["id"] = Guid.NewGuid().ToString();
            attributes["name"] = site_name;
            attributes["contentUrl"] = content_url;
            attributes["adminMode"] = "ContentAndUsers";
        }
    }
}
