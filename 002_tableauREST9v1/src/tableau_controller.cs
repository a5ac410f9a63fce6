/*
 * Drives a server's version 2.0 REST API for sites, users, groups, projects, workbooks, data
 * sources, views, permissions, tags and favorites, and turns the XML replies into DataTables,
 * ArrayLists or strings. Each public method first calls tsLogin, which posts the stored
 * credentials and yields a token, a site id and a user id. The method then builds a URL from
 * _tsServer and that site id and sends it through tsWebRequest with the token in a header. Request
 * bodies are written with XmlWriter into a scratch file that is read back as an XElement and
 * deleted, and replies are read by walking fixed levels of child nodes below the document.
 * Publishing sends one multipart request, or, above 60,000,000 bytes, opens an upload session,
 * appends the file in 1,024-byte chunks and then commits the session. Lookups by name or id fetch
 * the whole list and scan it, so each one costs a sign-in plus a list request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Net;
using System.IO;
using System.Data;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace tableauREST9_v1
{
    /// <summary>
    /// Holds only connection settings. Every public method signs in again through tsLogin and uses
    /// the token it gets back, so no call relies on an earlier one having signed in. Methods that
    /// call other lookups sign in once more for each of them.
    /// </summary>
    public class tableau_controller
    {
        private string _tsFolder = string.Empty;
        /// <summary>
        /// Base address placed directly in front of "/api/2.0/..." in every URL, so it holds the
        /// scheme and host; a trailing slash would leave a double slash in every path.
        /// </summary>
        private string _tsServer = string.Empty;
        private string _tsUserName = string.Empty;
        /// <summary>
        /// Written into the sign-in XML by getTsLoginXML on each tsLogin call, so it is kept for
        /// the life of the object.
        /// </summary>
        private string _tsUserPwd = string.Empty;
        private string _tsToken = string.Empty;
        /// <summary>
        /// Sent as the contentUrl of the site element at sign-in; it selects the site whose id
        /// getTsToken returns and every site-scoped URL then uses.
        /// </summary>
        private string _tsSiteContentUrl = string.Empty;
        private string _tsSiteSet = "0";

        /// <summary>
        /// Only stores the four values. No request is made until a method calls tsLogin, so bad
        /// credentials or an unreachable server show up later as a WebException from tsWebRequest.
        /// </summary>
        public tableau_controller(string tsServer, string tsSiteContentUrl, string tsUserName, string tsUserPwd)
        {
            _tsSiteContentUrl = tsSiteContentUrl;
            _tsServer = tsServer;
            _tsUserName = tsUserName;
            _tsUserPwd = tsUserPwd;
        }

        /* Workbooks owned by a user; an empty user name means the signed in user */
        public DataTable tsGetWorkbooksByUser(string user_name)
        {
            DataTable dt = new DataTable();
            // Five string columns; project_id, project_name and owner_id stay empty for a workbook
            // that has no project or owner child.
            dt.Columns.AddRange(new DataColumn[5] { new DataColumn("id", typeof(string)), new DataColumn("name", typeof(string)), new DataColumn("project_id", typeof(string)), new DataColumn("project_name", typeof(string)), new DataColumn("owner_id", typeof(string)) });
            string result_xml = "", user_id = "";
            // tsLogin returns the token, the site id and the signed-in user id at positions 0, 1
            // and 2, the order getTsToken builds them in.
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            // Only the empty string selects the signed-in user. Any other value, null included,
            // goes to tsGetUserIdByName, which signs in again and returns an empty id when no user
            // name matches, leaving "/users//workbooks" in the URL.
            if (user_name == "")
            {
                user_id = ts_user_id;
            }
            else
            {
                user_id = tsGetUserIdByName(user_name);
            }
            // Lists the workbooks tied to that user id; the raw XML reply is walked below.
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/" + user_id + "/workbooks", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            // SelectNodes("/") yields the document node, so node1 is the reply's root element,
            // node2 each child of it and node3 each item inside those children; a child with no
            // items adds no rows.
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            string id = "";
                            string name = "";
                            string project_id = "";
                            string project_name = "";
                            string owner_id = "";
                            // id and name must be present on every item; a missing one makes
                            // .Value throw NullReferenceException and the whole listing fails.
                            id = node3.Attributes["id"].Value;
                            name = node3.Attributes["name"].Value;
                            // Project and owner come from child elements; if several of one kind
                            // appear, the last one seen fills the columns.
                            foreach (XmlNode node4 in node3.ChildNodes)
                            {
                                if (node4.Name == "project")
                                {
                                    project_id = node4.Attributes["id"].Value;
                                    project_name = node4.Attributes["name"].Value;
                                }
                                if (node4.Name == "owner")
                                {
                                    owner_id = node4.Attributes["id"].Value;
                                }
                            }
                            // One row per item, in the order the reply lists them.
                            dt.Rows.Add(id, name, project_id, project_name, owner_id);
                        }
                    }
                }
            }
            return dt;
        }

        /* Returns id, name, contentUrl, showTabs, project id and project name of a workbook */
        public ArrayList tsGetWorkbookById(string workbook_id)
        {
            string result_xml = "";
            // Values are appended in a fixed order, and the project id and name are added only
            // when a project child exists, so a caller reading index 4 or 5 needs that child to be
            // present.
            ArrayList workbook = new ArrayList();
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // Fetches a single workbook by id; the reply's root holds the one workbook element
            // read below.
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id, "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        // node2 is each child of the reply root. Every one must carry an id
                        // attribute, and one whose id is empty is passed over; name, contentUrl
                        // and showTabs must be present as well.
                        if (node2.Attributes["id"].Value.Length > 0)
                        {
                            workbook.Add(node2.Attributes["id"].Value);
                            workbook.Add(node2.Attributes["name"].Value);
                            workbook.Add(node2.Attributes["contentUrl"].Value);
                            workbook.Add(node2.Attributes["showTabs"].Value);
                            foreach (XmlNode node3 in node2.ChildNodes)
                            {
                                if (node3.Name == "project")
                                {
                                    workbook.Add(node3.Attributes["id"].Value);
                                    workbook.Add(node3.Attributes["name"].Value);
                                }
                            }
                        }
                    }
                }
            }
            return workbook;
        }

        /// <summary>
        /// Searches only the workbooks listed for the signed-in user, not the whole site. With
        /// duplicate names the last match in the reply wins, and no match returns an empty string.
        /// </summary>
        public string tsGetWorkbookIdByName(string workbook_name)
        {
            string result_xml = "", workbook_id = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            // Same per-user list request that tsGetWorkbooksByUser makes for an empty user name.
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/" + ts_user_id + "/workbooks", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // == compares ordinally and is case-sensitive, so "sales" does not
                            // match "Sales"; the loop keeps going after a match.
                            if (node3.Attributes["name"].Value == workbook_name)
                            {
                                workbook_id = node3.Attributes["id"].Value;
                            }
                        }
                    }
                }
            }
            return workbook_id;
        }

        /// <summary>
        /// Reverse of tsGetWorkbookIdByName over the same per-user list, so the id of a workbook
        /// listed only under another user returns an empty string.
        /// </summary>
        public string tsGetWorkbookNameById(string workbook_id)
        {
            string result_xml = "", workbook_name = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/" + ts_user_id + "/workbooks", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // Every item must have both id and name attributes; the last item with
                            // the given id decides the result.
                            if (node3.Attributes["id"].Value == workbook_id)
                            {
                                workbook_name = node3.Attributes["name"].Value;
                            }
                        }
                    }
                }
            }
            return workbook_name;
        }

        /* Downloads the workbook into save_path and returns the saved file path */
        public string tsDownloadWorkbook(string workbook_name, string save_path)
        {
            string workbook_id = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // The name goes through tsGetWorkbookIdByName, which signs in again and sees only the
            // signed-in user's workbooks. An unknown name leaves an empty id, so the URL becomes
            // ".../workbooks//content".
            workbook_id = tsGetWorkbookIdByName(workbook_name);
            string url = _tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/content";
            string save_file = "";
            // Built here rather than through tsWebRequest because the reply is file content
            // streamed to disk, not a string.
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = "GET";
            // An empty token, which getTsToken returns when the sign-in reply lacks one, sends the
            // request without the auth header.
            if (ts_token != "")
            {
                request.Headers.Add("X-Tableau-Auth", ts_token);
            }
            request.ContentType = "text/xml";
            try
            {
                using HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                // Skips the nine characters of "filename=" plus the opening quote, then removes
                // any quotes left; for filename="Sales.twbx" this gives Sales.twbx.
                // Path.GetFileName then strips any directory part, so the file lands directly in
                // save_path.
                string file_name = response.Headers["Content-Disposition"].Substring(response.Headers["Content-Disposition"].IndexOf("filename=") + 10).Replace("\"", "");
                file_name = Path.GetFileName(file_name);
                using Stream response_stream = response.GetResponseStream();
                // Splits at the last dot, so "Q1.Sales.twbx" gives base "Q1.Sales" and extension
                // "twbx". A name without a dot makes Substring(0, -1) throw
                // ArgumentOutOfRangeException, which the WebException handler below does not
                // catch.
                int dot = file_name.LastIndexOf(".");
                string extension = file_name.Substring(dot + 1, file_name.Length - dot - 1);
                string base_name = file_name.Substring(0, dot);
                save_file = Path.Combine(save_path, base_name + "." + extension);
                // FileMode.CreateNew in the binary branch throws IOException if the file exists,
                // so an earlier download with the same name is removed first.
                if (File.Exists(save_file))
                {
                    File.Delete(save_file);
                }
                // A .twb is treated as text: it is decoded as UTF-8 and written back with
                // WriteLine, which adds a line break at the end. Every other extension, such as a
                // packaged .twbx, is copied byte for byte.
                if (extension == "twb")
                {
                    using (StreamWriter writer = File.CreateText(save_file))
                    {
                        string content = new StreamReader(response_stream, Encoding.UTF8).ReadToEnd();
                        writer.WriteLine(content);
                    }
                }
                else
                {
                    using FileStream file_stream = new FileStream(save_file, FileMode.CreateNew);
                    // Copies in 1,024-byte reads until Read returns 0 at the end of the stream.
                    byte[] buffer = new byte[1024];
                    int read;
                    while ((read = response_stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        file_stream.Write(buffer, 0, read);
                    }
                    file_stream.Close();
                }
                response_stream.Close();
                response.Close();
                response_stream.Dispose();
            }
            catch (WebException ex)
            {
                string status = ((HttpWebResponse)ex.Response)?.StatusCode.ToString();
            }
            // Returns the full path written, or an empty string when GetResponse failed before the
            // file name was known.
            return save_file;
        }

        /* Files larger than 60 MB are sent in chunks, smaller files in a single request */
        public string tsPublishWorkbook(string twb_loc, string twb_name, string twb_project)
        {
            string result = "";
            tsLogin();
            FileInfo file_info = new FileInfo(twb_loc);
            // Compares bytes, so a file of exactly 60,000,000 bytes still goes in one request and
            // the chunked path starts at 60,000,001. FileInfo.Length throws FileNotFoundException
            // when twb_loc does not exist.
            if (file_info.Length > 60000000L)
            {
                // The three steps must run in this order on one session id: open the session, send
                // every chunk, then commit it with the name and project. Each step signs in
                // separately.
                string upload_session_id = tsUploadStart();
                tsUploadAppend(upload_session_id, twb_loc, twb_name, twb_project);
                result = tsUploadAppendClose(upload_session_id, twb_loc, twb_name, twb_project);
            }
            else
            {
                // tsUploadSingle returns the new workbook's id or text starting "ERROR:", while
                // the chunked path returns the status word from getUploadResponse, so the two
                // branches return different kinds of value.
                result = tsUploadSingle(twb_loc, twb_name, twb_project);
            }
            return result;
        }

        public DataTable tsGetWorkbookConnections(string workbook_id)
        {
            DataTable dt = new DataTable();
            // One row per connection; the last three columns are filled only when the connection
            // element carries those attributes.
            dt.Columns.AddRange(new DataColumn[5] { new DataColumn("id", typeof(string)), new DataColumn("type", typeof(string)), new DataColumn("server_address", typeof(string)), new DataColumn("server_port", typeof(string)), new DataColumn("user_name", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // Lists the connections of one workbook, and each item becomes one row.
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/connections", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            string id = "";
                            string type = "";
                            string server_address = "";
                            string server_port = "";
                            string user_name = "";
                            id = node3.Attributes["id"].Value;
                            type = node3.Attributes["type"].Value;
                            // A missing serverAddress, serverPort or userName makes .Value throw
                            // NullReferenceException, which the empty catch turns into an empty
                            // cell. id and type have no such guard and must be present.
                            try
                            {
                                server_address = node3.Attributes["serverAddress"].Value;
                            }
                            catch { }
                            try
                            {
                                server_port = node3.Attributes["serverPort"].Value;
                            }
                            catch { }
                            try
                            {
                                user_name = node3.Attributes["userName"].Value;
                            }
                            catch { }
                            dt.Rows.Add(id, type, server_address, server_port, user_name);
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Lists a workbook's views into three columns. Every view element must carry id, name and
        /// contentUrl, or .Value throws NullReferenceException and no table is returned.
        /// </summary>
        public DataTable tsGetViewsFromWorkbook(string workbook_id)
        {
            DataTable dt = new DataTable();
            dt.Columns.AddRange(new DataColumn[3] { new DataColumn("id", typeof(string)), new DataColumn("name", typeof(string)), new DataColumn("contentUrl", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/views", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // node3 is each view inside the children of the reply root, walked the
                            // same way as the workbook listing.
                            string id = node3.Attributes["id"].Value;
                            string name = node3.Attributes["name"].Value;
                            string contentUrl = node3.Attributes["contentUrl"].Value;
                            dt.Rows.Add(id, name, contentUrl);
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Moves a workbook to project_id, sets showTabs and sets the owner in one POST, and
        /// returns the reply body unparsed.
        /// </summary>
        public string tsUpdateWorkbook(string workbook_id, string showTabs, string project_id, string owner_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            // The body is built in the fixed file "temp.xml" in the current working directory,
            // then read back and deleted at once. The process needs write access there, and every
            // request builder in the class uses the same file name.
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("workbook");
                writer.WriteAttributeString("showTabs", showTabs);
                writer.WriteStartElement("project");
                writer.WriteAttributeString("id", project_id);
                writer.WriteEndElement();
                writer.WriteStartElement("owner");
                writer.WriteAttributeString("id", owner_id);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            // Reading the file back as an XElement keeps only the root element and its content.
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            // XElement.ToString leaves out the XML declaration the writer emitted and indents the
            // element; that text is the body tsWebRequest posts.
            tsInitXML = xelement.ToString();
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id, "POST", tsInitXML, ts_token);
        }

        /// <summary>
        /// Sends DELETE with no body, since tsWebRequest writes a body only for POST. Nothing is
        /// returned, and a server error surfaces as the WebException tsWebRequest throws.
        /// </summary>
        public void tsDeleteWorkbook(string workbook_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id, "DELETE", "", ts_token);
        }

        /// <summary>
        /// Updates one connection of a workbook and returns the reply body; both ids go into the
        /// path.
        /// </summary>
        public string tsUpdateWorkbookConnection(string connection_id, string workbook_id, string serverAddress, string serverPort, string userName, string password)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("connection");
                // All four attributes are always written, so an empty argument is sent as an empty
                // attribute rather than left out, and the password travels in the body as an
                // attribute.
                writer.WriteAttributeString("serverAddress", serverAddress);
                writer.WriteAttributeString("serverPort", serverPort);
                writer.WriteAttributeString("userName", userName);
                writer.WriteAttributeString("password", password);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/connections/" + connection_id, "POST", tsInitXML, ts_token);
        }

        /* Grants a capability to a group when group_id is given, otherwise to the user */
        public string tsAddWorkbookPermission(string workbook_id, string user_id, string group_id, string capability_name, string capability_mode)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("permissions");
                writer.WriteStartElement("workbook");
                writer.WriteAttributeString("id", workbook_id);
                writer.WriteEndElement();
                writer.WriteStartElement("granteeCapabilities");
                // An empty group_id picks the user branch even when user_id is empty too, and a
                // null group_id throws NullReferenceException at .Length. For group_id "" and
                // user_id "u1" the grantee is <user id="u1"/>.
                if (group_id.Length > 0)
                {
                    writer.WriteStartElement("group");
                    writer.WriteAttributeString("id", group_id);
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteStartElement("user");
                    writer.WriteAttributeString("id", user_id);
                    writer.WriteEndElement();
                }
                // One capability element per request, so granting Read and Write takes two calls.
                writer.WriteStartElement("capabilities");
                writer.WriteStartElement("capability");
                writer.WriteAttributeString("name", capability_name);
                writer.WriteAttributeString("mode", capability_mode);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            // The workbook id appears both in the body's workbook element and in the path; the
            // reply body is returned as is.
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/permissions/", "POST", tsInitXML, ts_token);
        }

        /// <summary>
        /// Argument order here is group_id before user_id, the reverse of tsAddWorkbookPermission.
        /// </summary>
        public void tsDeleteWorkbookPermission(string workbook_id, string group_id, string user_id, string capability_name, string capability_mode)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // The user path wins whenever user_id is non-empty, the opposite precedence to the add
            // methods, so pass an empty user_id to remove a group's capability. For user "u1",
            // capability "Read" and mode "Allow", the path ends
            // "/permissions/users/u1/Read/Allow".
            if (user_id.Length > 0)
            {
                tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/permissions/users/" + user_id + "/" + capability_name + "/" + capability_mode, "DELETE", "", ts_token);
                return;
            }
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/permissions/groups/" + group_id + "/" + capability_name + "/" + capability_mode, "DELETE", "", ts_token);
        }

        public DataTable tsGetPermissionsFromWorkbook(string workbook_id)
        {
            DataTable dt = new DataTable();
            // The publisher column receives the workbook element's name attribute, not a user.
            dt.Columns.AddRange(new DataColumn[6] { new DataColumn("id", typeof(string)), new DataColumn("publisher", typeof(string)), new DataColumn("user_id", typeof(string)), new DataColumn("group_id", typeof(string)), new DataColumn("capability_name", typeof(string)), new DataColumn("capability_mode", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/permissions", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            // Same document-node walk as the listings; node3 is each child of the permissions
            // element, which means the workbook element and one granteeCapabilities element per
            // grantee.
            XmlNodeList nodes = result_doc.DocumentElement.SelectNodes("/");
            string id = "";
            string publisher = "";
            string user_id = "";
            string group_id = "";
            // user_id and group_id are cleared for each grantee, so a row shows only the id of its
            // own grantee.
            foreach (XmlNode node in nodes)
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // Rows copy the id and name last set here, so they depend on the
                            // workbook element coming before the grantee elements in the reply;
                            // otherwise the earlier rows carry empty values.
                            if (node3.Name.Equals("workbook"))
                            {
                                id = node3.Attributes["id"].Value;
                                publisher = node3.Attributes["name"].Value;
                            }
                            if (node3.Name.Equals("granteeCapabilities"))
                            {
                                user_id = ""; group_id = "";
                                foreach (XmlNode node4 in node3.ChildNodes)
                                {
                                    if (node4.Name.Equals("user")) { user_id = node4.Attributes["id"].Value; }
                                    if (node4.Name.Equals("group")) { group_id = node4.Attributes["id"].Value; }
                                    if (node4.Name.Equals("capabilities"))
                                    {
                                        string capability_name = "";
                                        string capability_mode = "";
                                        foreach (XmlNode node5 in node4.ChildNodes)
                                        {
                                            if (node5.Name.Equals("capability"))
                                            {
                                                capability_name = node5.Attributes["name"].Value;
                                                capability_mode = node5.Attributes["mode"].Value;
                                            }
                                            // A row is added once both name and mode are set, and
                                            // the pair is then cleared, so each capability element
                                            // gives one row. A group granted Read/Allow and
                                            // Write/Deny yields two rows with that group id and an
                                            // empty user_id.
                                            if (capability_mode.Length > 0 && capability_name.Length > 0)
                                            {
                                                dt.Rows.Add(id, publisher, user_id, group_id, capability_name, capability_mode);
                                                capability_name = "";
                                                capability_mode = "";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Adds a single tag; the body is a tags element holding one tag, and the reply body is
        /// returned.
        /// </summary>
        public string tsAddWorkbookTag(string workbook_id, string tag_name)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("tags");
                writer.WriteStartElement("tag");
                writer.WriteAttributeString("name", tag_name);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/tags/", "POST", tsInitXML, ts_token);
        }

        public void tsDeleteWorkbookTag(string workbook_id, string tag_name)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // tag_name is appended to the path as given, with no URL encoding, so it has to be
            // valid as a path segment.
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks/" + workbook_id + "/tags/" + tag_name, "DELETE", "", ts_token);
        }

        /// <summary>
        /// Creates a favorite labelled favorite_name; the workbook element is nested inside the
        /// favorite element of the body.
        /// </summary>
        public string tsAddWorkbookFavorite(string workbook_id, string user_id, string favorite_name)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("favorite");
                writer.WriteAttributeString("label", favorite_name);
                writer.WriteStartElement("workbook");
                writer.WriteAttributeString("id", workbook_id);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            // The POST goes to the favorites list of user_id, so that argument picks whose
            // favorites change, whoever signed in.
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/favorites/" + user_id, "POST", tsInitXML, ts_token);
        }

        public void tsDeleteWorkbookFavorite(string workbook_id, string user_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // The favorite is found by user id and workbook id alone; its label plays no part in
            // removal.
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/favorites/" + user_id + "/workbooks/" + workbook_id, "DELETE", "", ts_token);
        }

        /// <summary>
        /// Same request as tsAddWorkbookFavorite, with a view element in place of the workbook
        /// element.
        /// </summary>
        public string tsAddViewFavorite(string view_id, string user_id, string favorite_name)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("favorite");
                writer.WriteAttributeString("label", favorite_name);
                writer.WriteStartElement("view");
                writer.WriteAttributeString("id", view_id);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/favorites/" + user_id, "POST", tsInitXML, ts_token);
        }

        public void tsDeleteViewFavorite(string view_id, string user_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // The removal path ends in "/views/" and the view id, mirroring
            // tsDeleteWorkbookFavorite.
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/favorites/" + user_id + "/views/" + view_id, "DELETE", "", ts_token);
        }

        /// <summary>
        /// Lists every user of the signed-in site; id, name and siteRole must be present on each
        /// user element.
        /// </summary>
        public DataTable tsGetUsersFromSite()
        {
            DataTable dt = new DataTable();
            dt.Columns.AddRange(new DataColumn[3] { new DataColumn("id", typeof(string)), new DataColumn("name", typeof(string)), new DataColumn("siteRole", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // The trailing slash in "/users/" is part of the URL that is sent.
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            string id = node3.Attributes["id"].Value;
                            string name = node3.Attributes["name"].Value;
                            string siteRole = node3.Attributes["siteRole"].Value;
                            dt.Rows.Add(id, name, siteRole);
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Scans the full user list. No match gives an empty string, and with repeated names the
        /// last one wins.
        /// </summary>
        public string tsGetUserIdByName(string username)
        {
            string result_xml = "", user_id = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // The id length test only skips entries with an empty id; names
                            // compare with Equals, which is ordinal and case-sensitive.
                            if (node3.Attributes["id"].Value.Length > 0 && node3.Attributes["name"].Value.Equals(username))
                            {
                                user_id = node3.Attributes["id"].Value;
                            }
                        }
                    }
                }
            }
            return user_id;
        }

        /* Takes the user id as a parameter and returns the user name */
        public string tsGetUserNameById(string username)
        {
            string result_xml = "", user_name = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // The parameter holds a user id, which is matched against each id
                            // attribute; the last match wins and no match returns an empty string.
                            if (node3.Attributes["id"].Value.Length > 0 && node3.Attributes["id"].Value == username)
                            {
                                user_name = node3.Attributes["name"].Value;
                            }
                        }
                    }
                }
            }
            return user_name;
        }

        /* Returns id, name, siteRole, lastLogin and fullName of a user */
        public ArrayList tsGetUserById(string ts_user_id)
        {
            string result_xml = "";
            // Stays empty when the reply root has no children; otherwise each child adds five
            // values.
            ArrayList user = new ArrayList();
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/" + ts_user_id, "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    // node2 is each child of the reply root, and every child appends five values,
                    // so positions 0 to 4 belong to the first such child.
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        user.Add(node2.Attributes["id"].Value);
                        user.Add(node2.Attributes["name"].Value);
                        user.Add(node2.Attributes["siteRole"].Value);
                        // lastLogin may be absent, and the empty placeholder keeps fullName at
                        // index 4 either way. fullName has no such guard, so a user element
                        // without it throws NullReferenceException.
                        try
                        {
                            user.Add(node2.Attributes["lastLogin"].Value);
                        }
                        catch
                        {
                            user.Add("");
                        }
                        user.Add(node2.Attributes["fullName"].Value);
                    }
                }
            }
            return user;
        }

        /// <summary>
        /// Lists the site's groups with id and name only; both attributes must be present on each
        /// group element.
        /// </summary>
        public DataTable tsGetGroupsFromSite()
        {
            DataTable dt = new DataTable();
            dt.Columns.AddRange(new DataColumn[2] { new DataColumn("id", typeof(string)), new DataColumn("name", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/groups/", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            string id = node3.Attributes["id"].Value;
                            string name = node3.Attributes["name"].Value;
                            dt.Rows.Add(id, name);
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Same row layout as tsGetUsersFromSite, read from the member list of one group.
        /// </summary>
        public DataTable tsGetUsersFromGroup(string group_id)
        {
            DataTable dt = new DataTable();
            dt.Columns.AddRange(new DataColumn[3] { new DataColumn("id", typeof(string)), new DataColumn("name", typeof(string)), new DataColumn("siteRole", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/groups/" + group_id + "/users/", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            string id = node3.Attributes["id"].Value;
                            string name = node3.Attributes["name"].Value;
                            string siteRole = node3.Attributes["siteRole"].Value;
                            dt.Rows.Add(id, name, siteRole);
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Scans the group list by exact name. No match returns an empty string, and the last
        /// duplicate wins.
        /// </summary>
        public string tsGetGroupIdByName(string groupname)
        {
            string result_xml = "", group_id = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/groups/", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // The id length test passes over entries with an empty id before the
                            // name is compared.
                            if (node3.Attributes["id"].Value.Length > 0 && node3.Attributes["name"].Value == groupname)
                            {
                                group_id = node3.Attributes["id"].Value;
                            }
                        }
                    }
                }
            }
            return group_id;
        }

        /// <summary>
        /// Reverse of tsGetGroupIdByName over the same group list; an unknown id returns an empty
        /// string.
        /// </summary>
        public string tsGetGroupNameById(string group_id)
        {
            string result_xml = "", group_name = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/groups/", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            if (node3.Attributes["id"].Value.Length > 0 && node3.Attributes["id"].Value == group_id)
                            {
                                group_name = node3.Attributes["name"].Value;
                            }
                        }
                    }
                }
            }
            return group_name;
        }

        /// <summary>
        /// Returns the raw reply XML rather than the new group's id, unlike tsAddProject and
        /// tsAddSite, which parse the id out.
        /// </summary>
        public string tsAddGroup(string group_name)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("group");
                writer.WriteAttributeString("name", group_name);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/groups/", "POST", tsInitXML, ts_token);
        }

        /// <summary>
        /// Adds an existing user to a group by id; the body holds just the user id, and the raw
        /// reply is returned.
        /// </summary>
        public string tsAddUserToGroup(string group_id, string user_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("user");
                writer.WriteAttributeString("id", user_id);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            // The group id goes in the path and the user id in the body.
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/groups/" + group_id + "/users/", "POST", tsInitXML, ts_token);
        }

        /* Adds the user to the site, then sets the user's details */
        public string tsAddUser(string user_name, string fullName, string email, string password, string site_role)
        {
            string result = "";
            // tsAddUserToSite returns the new id, which feeds tsUpdateUser, and the two steps sign
            // in separately. If the first reply has no user element, the update posts to
            // ".../users/" with an empty id.
            result = tsAddUserToSite(user_name, site_role);
            // result is replaced by the update's raw reply, so the new user's id is not what comes
            // back.
            result = tsUpdateUser(result, fullName, email, password, site_role);
            return result;
        }

        /* Returns the id of the new user */
        public string tsAddUserToSite(string user_name, string site_role)
        {
            // Creates the user with only name and siteRole; full name, email and password are set
            // afterwards by tsUpdateUser when this is called through tsAddUser.
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("user");
                writer.WriteAttributeString("name", user_name);
                writer.WriteAttributeString("siteRole", site_role);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            // The reply to the POST is parsed below for the created user's id.
            string tsResult = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/", "POST", tsInitXML, ts_token);
            string user_id = "";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(tsResult);
            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        // Takes the id of each child of the reply root, and the last one wins; a
                        // child without an id attribute throws NullReferenceException.
                        user_id = node2.Attributes["id"].Value;
                    }
                }
            }
            return user_id;
        }

        /// <summary>
        /// fullName, email, password and siteRole are all written, so an empty argument sends an
        /// empty attribute rather than leaving that field out; the raw reply is returned.
        /// </summary>
        public string tsUpdateUser(string user_id, string fullName, string email, string password, string site_role)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("user");
                writer.WriteAttributeString("fullName", fullName);
                writer.WriteAttributeString("email", email);
                writer.WriteAttributeString("password", password);
                writer.WriteAttributeString("siteRole", site_role);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/" + user_id, "POST", tsInitXML, ts_token);
        }

        /// <summary>
        /// Removes the user from the signed-in site by id; there is no body and no result.
        /// </summary>
        public void tsDeleteUserFromSite(string user_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/users/" + user_id, "DELETE", "", ts_token);
        }

        /// <summary>
        /// Argument order is user_id, then group_id. The path goes through the group, unlike
        /// tsDeleteUserFromSite.
        /// </summary>
        public void tsDeleteUserFromGroup(string user_id, string group_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/groups/" + group_id + "/users/" + user_id, "DELETE", "", ts_token);
        }

        /// <summary>
        /// Lists the site's projects into three columns.
        /// </summary>
        public DataTable tsGetProjects()
        {
            DataTable dt = new DataTable();
            dt.Columns.AddRange(new DataColumn[3] { new DataColumn("id", typeof(string)), new DataColumn("name", typeof(string)), new DataColumn("description", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            string id = node3.Attributes["id"].Value;
                            string name = node3.Attributes["name"].Value;
                            // description has no guard, so a project element without that
                            // attribute throws NullReferenceException and the listing fails.
                            string description = node3.Attributes["description"].Value;
                            dt.Rows.Add(id, name, description);
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Used by every publish path to turn a project name into the id placed in the request
        /// payload; no match gives an empty id, which is still sent.
        /// </summary>
        public string tsGetProjectIdByName(string project_name)
        {
            string result_xml = "", project_id = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // Exact, case-sensitive comparison; the last project with that name
                            // wins.
                            if (node3.Attributes["name"].Value == project_name)
                            {
                                project_id = node3.Attributes["id"].Value;
                            }
                        }
                    }
                }
            }
            return project_id;
        }

        /// <summary>
        /// Reverse lookup over the same project list; an unknown id returns an empty string.
        /// </summary>
        public string tsGetProjectNameById(string project_id)
        {
            string result_xml = "", project_name = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            if (node3.Attributes["id"].Value == project_id)
                            {
                                project_name = node3.Attributes["name"].Value;
                            }
                        }
                    }
                }
            }
            return project_name;
        }

        /* Returns the id of the new project */
        public string tsAddProject(string project_name, string project_description)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("project");
                writer.WriteAttributeString("name", project_name);
                writer.WriteAttributeString("description", project_description);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            // The trailing slash in "/projects/" is part of the URL; the reply holding the new
            // project is parsed below.
            string tsResult = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects/", "POST", tsInitXML, ts_token);
            string project_id = "";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(tsResult);
            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        // Takes the id of each child of the reply root, and the last one wins,
                        // which is the project element in a single-project reply.
                        project_id = node2.Attributes["id"].Value;
                    }
                }
            }
            return project_id;
        }

        /// <summary>
        /// Renames a project and replaces its description. Both attributes are always sent, so an
        /// empty description goes out as empty.
        /// </summary>
        public string tsUpdateProject(string project_id, string project_name, string description)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("project");
                writer.WriteAttributeString("name", project_name);
                writer.WriteAttributeString("description", description);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects/" + project_id, "POST", tsInitXML, ts_token);
        }

        /// <summary>
        /// DELETE with no body; nothing is returned.
        /// </summary>
        public void tsDeleteProject(string project_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects/" + project_id, "DELETE", "", ts_token);
        }

        /* Grants a capability to a group when group_id is given, otherwise to the user */
        public string tsAddProjectPermission(string project_id, string user_id, string group_id, string capability_name, string capability_mode)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("permissions");
                writer.WriteStartElement("project");
                writer.WriteAttributeString("id", project_id);
                writer.WriteEndElement();
                writer.WriteStartElement("granteeCapabilities");
                // Same grantee rule as tsAddWorkbookPermission: a non-empty group_id wins,
                // otherwise the user element is written.
                if (group_id.Length > 0)
                {
                    writer.WriteStartElement("group");
                    writer.WriteAttributeString("id", group_id);
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteStartElement("user");
                    writer.WriteAttributeString("id", user_id);
                    writer.WriteEndElement();
                }
                writer.WriteStartElement("capabilities");
                writer.WriteStartElement("capability");
                writer.WriteAttributeString("name", capability_name);
                writer.WriteAttributeString("mode", capability_mode);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            // The project id appears both in the body's project element and in the path.
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects/" + project_id + "/permissions/", "POST", tsInitXML, ts_token);
        }

        /// <summary>
        /// Argument order is group_id before user_id, as in tsDeleteWorkbookPermission.
        /// </summary>
        public void tsDeleteProjectPermission(string project_id, string group_id, string user_id, string capability_name, string capability_mode)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // A non-empty user_id chooses the user path; the group path is used only when user_id
            // is empty.
            if (user_id.Length > 0)
            {
                tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects/" + project_id + "/permissions/users/" + user_id + "/" + capability_name + "/" + capability_mode, "DELETE", "", ts_token);
                return;
            }
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects/" + project_id + "/permissions/groups/" + group_id + "/" + capability_name + "/" + capability_mode, "DELETE", "", ts_token);
        }

        public DataTable tsGetPermissionsFromProject(string project_id)
        {
            DataTable dt = new DataTable();
            // The publisher column takes the project element's name attribute.
            dt.Columns.AddRange(new DataColumn[6] { new DataColumn("id", typeof(string)), new DataColumn("publisher", typeof(string)), new DataColumn("user_id", typeof(string)), new DataColumn("group_id", typeof(string)), new DataColumn("capability_name", typeof(string)), new DataColumn("capability_mode", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/projects/" + project_id + "/permissions", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            XmlNodeList nodes = result_doc.DocumentElement.SelectNodes("/");
            string id = "";
            string publisher = "";
            // These ids are cleared for each grantee, as in the workbook permission list.
            string user_id = "";
            string group_id = "";
            foreach (XmlNode node in nodes)
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // Rows take the id and name last set here, so the project element has
                            // to come before the grantee elements for those columns to be filled.
                            if (node3.Name.Equals("project"))
                            {
                                id = node3.Attributes["id"].Value;
                                publisher = node3.Attributes["name"].Value;
                            }
                            if (node3.Name.Equals("granteeCapabilities"))
                            {
                                user_id = ""; group_id = "";
                                foreach (XmlNode node4 in node3.ChildNodes)
                                {
                                    if (node4.Name.Equals("user")) { user_id = node4.Attributes["id"].Value; }
                                    if (node4.Name.Equals("group")) { group_id = node4.Attributes["id"].Value; }
                                    if (node4.Name.Equals("capabilities"))
                                    {
                                        string capability_name = "";
                                        string capability_mode = "";
                                        foreach (XmlNode node5 in node4.ChildNodes)
                                        {
                                            if (node5.Name.Equals("capability"))
                                            {
                                                capability_name = node5.Attributes["name"].Value;
                                                capability_mode = node5.Attributes["mode"].Value;
                                            }
                                            if (capability_mode.Length > 0 && capability_name.Length > 0)
                                            {
                                                dt.Rows.Add(id, publisher, user_id, group_id, capability_name, capability_mode);
                                                capability_name = "";
                                                capability_mode = "";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Lists data sources with id, name and type; all three must be present on each element.
        /// </summary>
        public DataTable tsGetDataSources()
        {
            DataTable dt = new DataTable();
            dt.Columns.AddRange(new DataColumn[3] { new DataColumn("id", typeof(string)), new DataColumn("name", typeof(string)), new DataColumn("type", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // Items with an empty id are passed over rather than added as rows.
                            if (node3.Attributes["id"].Value.Length > 0)
                            {
                                string id = node3.Attributes["id"].Value;
                                string name = node3.Attributes["name"].Value;
                                string type = node3.Attributes["type"].Value;
                                dt.Rows.Add(id, name, type);
                            }
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Scans the data source list by exact name. No match gives an empty string, and the last
        /// duplicate wins.
        /// </summary>
        public string tsGetDataSourceIdByName(string name)
        {
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string datasource_id = "";
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // name.Equals is called on the argument, so a null name throws
                            // NullReferenceException at the first item with a non-empty id.
                            if (node3.Attributes["id"].Value.Length > 0 && name.Equals(node3.Attributes["name"].Value))
                            {
                                datasource_id = node3.Attributes["id"].Value;
                            }
                        }
                    }
                }
            }
            return datasource_id;
        }

        /// <summary>
        /// Reverse of tsGetDataSourceIdByName; for the same reason, the id argument must not be
        /// null.
        /// </summary>
        public string tsGetDataSourceNameById(string datasource_id)
        {
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string datasource_name = "";
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            if (node3.Attributes["id"].Value.Length > 0 && datasource_id.Equals(node3.Attributes["id"].Value))
                            {
                                datasource_name = node3.Attributes["name"].Value;
                            }
                        }
                    }
                }
            }
            return datasource_name;
        }

        /* Files larger than 60 MB are sent in chunks, smaller files in a single request */
        public string tsPublishDataSource(string twb_loc, string twb_name, string twb_project, string con_user, string con_pass, string con_emb)
        {
            string result = "";
            tsLogin();
            FileInfo file_info = new FileInfo(twb_loc);
            // Same 60,000,000-byte threshold as tsPublishWorkbook. The chunked steps share
            // tsUploadStart and tsUploadAppend with the workbook uploader and differ only in the
            // commit.
            if (file_info.Length > 60000000L)
            {
                string upload_session_id = tsUploadStart();
                tsUploadAppend(upload_session_id, twb_loc, twb_name, twb_project);
                // The connection credentials travel only in the commit, never with the chunks.
                result = tsUploadAppendCloseDS(upload_session_id, twb_loc, twb_name, twb_project, con_user, con_pass, con_emb);
            }
            else
            {
                result = tsUploadSingleDS(twb_loc, twb_name, twb_project, con_user, con_pass, con_emb);
            }
            return result;
        }

        /* Downloads the data source into save_path and returns the saved file path */
        public string tsDownloadDataSource(string datasource_name, string save_path)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // Looks the name up with tsGetDataSourceIdByName, which signs in again; an unknown
            // name leaves an empty id and the URL ".../datasources//content".
            string datasource_id = tsGetDataSourceIdByName(datasource_name);
            string url = _tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources/" + datasource_id + "/content";
            string save_file = "";
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = "GET";
            if (ts_token != "")
            {
                request.Headers.Add("X-Tableau-Auth", ts_token);
            }
            request.ContentType = "text/xml";
            try
            {
                using HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                // Same header slicing as tsDownloadWorkbook: the nine characters of "filename="
                // plus the opening quote are skipped and the remaining quotes removed, so
                // filename="Orders.tdsx" gives Orders.tdsx.
                string file_name = response.Headers["Content-Disposition"].Substring(response.Headers["Content-Disposition"].IndexOf("filename=") + 10).Replace("\"", "");
                file_name = Path.GetFileName(file_name);
                using Stream response_stream = response.GetResponseStream();
                int dot = file_name.LastIndexOf(".");
                string extension = file_name.Substring(dot + 1, file_name.Length - dot - 1);
                string base_name = file_name.Substring(0, dot);
                save_file = Path.Combine(save_path, base_name + "." + extension);
                if (File.Exists(save_file))
                {
                    File.Delete(save_file);
                }
                // A .tds is handled as UTF-8 text and rewritten with a final line break; any other
                // extension, such as .tdsx, is copied as raw bytes.
                if (extension == "tds")
                {
                    using (StreamWriter writer = File.CreateText(save_file))
                    {
                        string content = new StreamReader(response_stream, Encoding.UTF8).ReadToEnd();
                        writer.WriteLine(content);
                    }
                }
                else
                {
                    using FileStream file_stream = new FileStream(save_file, FileMode.CreateNew);
                    byte[] buffer = new byte[1024];
                    int read;
                    while ((read = response_stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        file_stream.Write(buffer, 0, read);
                    }
                    file_stream.Close();
                }
                response_stream.Close();
                response.Close();
                response_stream.Dispose();
            }
            catch (WebException ex)
            {
                string status = ((HttpWebResponse)ex.Response)?.StatusCode.ToString();
            }
            return save_file;
        }

        /// <summary>
        /// Renames a data source and sets its project and owner in one POST; the raw reply is
        /// returned.
        /// </summary>
        public string tsUpdateDataSource(string datasource_id, string datasource_name, string project_id, string owner_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("datasource");
                writer.WriteAttributeString("name", datasource_name);
                writer.WriteStartElement("project");
                writer.WriteAttributeString("id", project_id);
                writer.WriteEndElement();
                writer.WriteStartElement("owner");
                writer.WriteAttributeString("id", owner_id);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources/" + datasource_id, "POST", tsInitXML, ts_token);
        }

        /// <summary>
        /// DELETE with no body; nothing is returned.
        /// </summary>
        public void tsDeleteDataSource(string datasource_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources/" + datasource_id, "DELETE", "", ts_token);
        }

        /* Grants a capability to a group when group_id is given, otherwise to the user */
        public string tsAddDataSourcePermission(string datasource_id, string user_id, string group_id, string capability_name, string capability_mode)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("permissions");
                writer.WriteStartElement("datasource");
                writer.WriteAttributeString("id", datasource_id);
                writer.WriteEndElement();
                writer.WriteStartElement("granteeCapabilities");
                // The group wins over the user when group_id is non-empty, as in the workbook and
                // project versions.
                if (group_id.Length > 0)
                {
                    writer.WriteStartElement("group");
                    writer.WriteAttributeString("id", group_id);
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteStartElement("user");
                    writer.WriteAttributeString("id", user_id);
                    writer.WriteEndElement();
                }
                writer.WriteStartElement("capabilities");
                writer.WriteStartElement("capability");
                writer.WriteAttributeString("name", capability_name);
                writer.WriteAttributeString("mode", capability_mode);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources/" + datasource_id + "/permissions/", "POST", tsInitXML, ts_token);
        }

        public void tsDeleteDataSourcePermission(string datasource_id, string group_id, string user_id, string capability_name, string capability_mode)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // A non-empty user_id chooses the user path; an empty one falls through to the group
            // path.
            if (user_id.Length > 0)
            {
                tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources/" + datasource_id + "/permissions/users/" + user_id + "/" + capability_name + "/" + capability_mode, "DELETE", "", ts_token);
                return;
            }
            tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources/" + datasource_id + "/permissions/groups/" + group_id + "/" + capability_name + "/" + capability_mode, "DELETE", "", ts_token);
        }

        public DataTable tsGetPermissionsFromDataSource(string datasource_id)
        {
            DataTable dt = new DataTable();
            // The publisher column takes the data source element's name attribute.
            dt.Columns.AddRange(new DataColumn[6] { new DataColumn("id", typeof(string)), new DataColumn("publisher", typeof(string)), new DataColumn("user_id", typeof(string)), new DataColumn("group_id", typeof(string)), new DataColumn("capability_name", typeof(string)), new DataColumn("capability_mode", typeof(string)) });
            string result_xml = "";
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources/" + datasource_id + "/permissions", "GET", "", ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            XmlNodeList nodes = result_doc.DocumentElement.SelectNodes("/");
            // Ids are cleared for each grantee, as in the workbook permission list.
            string id = "";
            string publisher = "";
            string user_id = "";
            string group_id = "";
            foreach (XmlNode node in nodes)
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // Rows take the id and name last set here, so the datasource element
                            // must come before the grantees.
                            if (node3.Name.Equals("datasource"))
                            {
                                id = node3.Attributes["id"].Value;
                                publisher = node3.Attributes["name"].Value;
                            }
                            if (node3.Name.Equals("granteeCapabilities"))
                            {
                                user_id = ""; group_id = "";
                                foreach (XmlNode node4 in node3.ChildNodes)
                                {
                                    if (node4.Name.Equals("user")) { user_id = node4.Attributes["id"].Value; }
                                    if (node4.Name.Equals("group")) { group_id = node4.Attributes["id"].Value; }
                                    if (node4.Name.Equals("capabilities"))
                                    {
                                        string capability_name = "";
                                        string capability_mode = "";
                                        foreach (XmlNode node5 in node4.ChildNodes)
                                        {
                                            if (node5.Name.Equals("capability"))
                                            {
                                                capability_name = node5.Attributes["name"].Value;
                                                capability_mode = node5.Attributes["mode"].Value;
                                            }
                                            if (capability_mode.Length > 0 && capability_name.Length > 0)
                                            {
                                                dt.Rows.Add(id, publisher, user_id, group_id, capability_name, capability_mode);
                                                capability_name = "";
                                                capability_mode = "";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return dt;
        }

        /*
        * 
        * http://help.tableau.com/current/api/rest_api/en-us/REST/rest_api_ref_site.htm#adminMode_attribute
       POST <server>/api/api-version/sites/site-id
       <tsRequest>
         <site 
         name="site_name"   Specifies new name for the site. 
         contentUrl="content_url"   Sets the content URL for the site.
         adminMode="{ContentOnly | ContentAndUsers}"   Sets the level of administrative control for a site administrator. When set to ContentOnly, the site administrator can manage data sources, workbooks, projects, and schedules, but cannot manage user accounts. 
         userQuota="new_quota"   Sets the maximum number of users a site can contain. This attribute is available if your Tableau Server is licensed by user.
         storageQuota="new_quota"   Sets the maximum amount of storage space, in megabytes, for new content (packaged workbooks and extracts) on the site.
         state="{Active|Suspended}"   Sets the state of the site.
         disableSubscriptions="{true|false}"  
        */
        public string tsUpdateSite(string site_id, string site_name, string contentUrl, string adminMode, string userQuota, string state, string storageQuote, string disableSubscriptions)
        {
            // Signs in to the configured site, although the path below uses the site_id argument.
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("site");
                // All seven attributes are always written, empty strings included.
                writer.WriteAttributeString("name", site_name);
                writer.WriteAttributeString("contentUrl", contentUrl);
                writer.WriteAttributeString("adminMode", adminMode);
                writer.WriteAttributeString("userQuota", userQuota);
                writer.WriteAttributeString("state", state);
                writer.WriteAttributeString("storageQuota", storageQuote);
                writer.WriteAttributeString("disableSubscriptions", disableSubscriptions);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            // The path targets the site_id argument, not the signed-in site id from tsLogin.
            return tsWebRequest(_tsServer + "/api/2.0/sites/" + site_id, "POST", tsInitXML, ts_token);
        }

        /*
            "DELETE /api/api-version/sites/site-id"
        */
        public void tsDeleteSite(string site_id)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            string tsInitXML = "";
            // Sends DELETE to the given site with the empty init string, so no body goes out.
            tsWebRequest(_tsServer + "/api/2.0/sites/" + site_id, "DELETE", tsInitXML, ts_token);
        }

        /// <summary>
        /// Posts to auth/signin and returns the token, site id and user id, each an empty string
        /// when the reply lacks it. A rejected sign-in throws the WebException from tsWebRequest.
        /// </summary>
        public ArrayList tsLogin()
        {
            string init_xml = this.getTsLoginXML(this._tsSiteContentUrl);
            // The empty token keeps tsWebRequest from adding the auth header to the sign-in
            // request itself.
            string result_xml = tsWebRequest(this._tsServer + "/api/2.0/auth/signin", "POST", init_xml, "");
            ArrayList authToken = getTsToken(result_xml);
            return authToken;
        }

        private string getTsLoginXML(string site_name)
        {
            // Writes the credentials request to login.xml in the working directory: a credentials
            // element with name and password that holds a site element with the content URL.
            using (XmlWriter writer = XmlWriter.Create("login.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("credentials");
                writer.WriteAttributeString("name", _tsUserName);
                writer.WriteAttributeString("password", _tsUserPwd);
                writer.WriteStartElement("site");
                writer.WriteAttributeString("contentUrl", _tsSiteContentUrl);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            // Read back as an XElement so ToString drops the declaration; the file is deleted
            // before the text is returned.
            XElement xelement = XElement.Load(("login.xml"));
            System.IO.File.Delete(("login.xml"));
            return xelement.ToString();
        }
        /// <summary>
        /// Reads the credentials element of the sign-in reply. Any value not found stays an empty
        /// string; a failed sign-in has already thrown in tsWebRequest.
        /// </summary>
        private static ArrayList getTsToken(string init_xml)
        {
            // Each value starts empty and is replaced only when found, so the list always has
            // three strings.
            string ts_token = "", ts_site = "", ts_user = "";
            ArrayList tsCredentials = new ArrayList();

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(init_xml);
            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        // The token is an attribute of the credentials element. When it is absent,
                        // .Value throws NullReferenceException, the empty catch swallows it, and
                        // ts_token keeps its earlier value.
                        try
                        {
                            ts_token = node2.Attributes["token"].Value;
                        }
                        catch (Exception) { }
                        // get site and user ids
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // The site and user ids come from children of the credentials element,
                            // read by name.
                            if (node3.Name == "site") { ts_site = node3.Attributes["id"].Value; }
                            if (node3.Name == "user") { ts_user = node3.Attributes["id"].Value; }
                        }
                    }
                }
            }
            // Always three entries in this order; every caller indexes them as 0, 1 and 2.
            tsCredentials.Add(ts_token);
            tsCredentials.Add(ts_site);
            tsCredentials.Add(ts_user);
            return tsCredentials;
        }

        /* Sites - these are per tableau server collections of users, projects, workbooks, views, etc.  This is just added for the sake of completeness, 
         * You practically want to set this up ONCE and leave it be.
         * http://help.tableau.com/current/api/rest_api/en-us/REST/rest_api_ref_site.htm#delete_site
         * 
         */
        public DataTable tsGetSites()
        {
            DataTable dt = new DataTable();
            dt.Columns.AddRange(new DataColumn[4] { new DataColumn("id", typeof(string)), new DataColumn("name", typeof(string)), new DataColumn("contentUrl", typeof(string)), new DataColumn("adminMode", typeof(string)) });
            string init_xml = "", result_xml = "";
            ArrayList tsRequest = new ArrayList();
            tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            // The URL carries no site id, so the list is not limited to the signed-in site by its
            // path.
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/", "GET", init_xml, ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            // Items with an empty id are passed over.
                            if (node3.Attributes["id"].Value.Length > 0)
                            {
                                string id = "";
                                string name = "";
                                string contentUrl = "";
                                string adminMode = "";
                                id = node3.Attributes["id"].Value;
                                name = node3.Attributes["name"].Value;
                                contentUrl = node3.Attributes["contentUrl"].Value;
                                // adminMode has no guard, so a site element without it throws
                                // NullReferenceException.
                                adminMode = node3.Attributes["adminMode"].Value;
                                dt.Rows.Add(id, name, contentUrl, adminMode);
                            }

                        }
                    }
                }
            }
            return dt;
        }

        /*Takes the site name as a parameter and returns the site id
         */
        public string tsGetSiteIdByName(string site_name)
        {
            string init_xml = "", result_xml = "", site_id = "";
            ArrayList tsRequest = new ArrayList();
            tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/", "GET", init_xml, ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            if (node3.Attributes["id"].Value.Length > 0)
                            {
                                // Exact, case-sensitive comparison on the name; the last match
                                // wins and no match gives an empty string.
                                if (node3.Attributes["name"].Value == site_name)
                                {
                                    site_id = node3.Attributes["id"].Value;
                                }
                            }

                        }
                    }
                }
            }
            return site_id;
        }


        /*Takes the site id as a parameter and returns the site name
         */
        public string tsGetSiteNameById(string site_id)
        {
            string init_xml = "", result_xml = "", site_name = "";
            ArrayList tsRequest = new ArrayList();
            tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/", "GET", init_xml, ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            if (node3.Attributes["id"].Value.Length > 0)
                            {
                                // Matches by id over the same list; an unknown id returns an empty
                                // string.
                                if (node3.Attributes["id"].Value == site_id)
                                {
                                    site_name = node3.Attributes["name"].Value;
                                }
                            }

                        }
                    }
                }
            }
            return site_name;
        }

        /*Takes the site NAME as a parameter and returns the site content url
         */
        public string tsGetSiteContentUrlByName(string site_name)
        {
            string init_xml = "", result_xml = "", site_url = "";

            ArrayList tsRequest = new ArrayList();
            tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            result_xml = tsWebRequest(_tsServer + "/api/2.0/sites/", "GET", init_xml, ts_token);
            XmlDocument result_doc = new XmlDocument();
            result_doc.LoadXml(result_xml);
            foreach (XmlNode node in result_doc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            if (node3.Attributes["id"].Value.Length > 0)
                            {
                                if (node3.Attributes["name"].Value == site_name)
                                {
                                    // The contentUrl is the kind of value the constructor's
                                    // tsSiteContentUrl argument takes, so this turns a site name
                                    // into a value for a new controller.
                                    site_url = node3.Attributes["contentUrl"].Value;
                                }
                            }

                        }
                    }
                }
            }
            return site_url;
        }



        /*
         * Site
         * "POST /api/api-version/sites"
         * create a new site on the server
         * http://help.tableau.com/current/api/rest_api/en-us/REST/rest_api_ref_site.htm#create_site
         */
        public string tsAddSite(string site_name)
        {
            ArrayList tsRequest = new ArrayList();
            tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string ts_user_id = tsRequest[2].ToString();
            string tsInitXML = "";
            using (XmlWriter writer = XmlWriter.Create("temp.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("site");
                writer.WriteAttributeString("name", site_name);
                // The content URL is the name with spaces removed, so "Sales Team" becomes
                // "SalesTeam"; other characters are kept as they are.
                writer.WriteAttributeString("contentUrl", site_name.Replace(" ", ""));
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            XElement xelement = XElement.Load(("temp.xml"));
            System.IO.File.Delete(("temp.xml"));
            tsInitXML = xelement.ToString();
            // The reply to the create request holds the new site element, whose id is read below.
            string tsResult = tsWebRequest(_tsServer + "/api/2.0/sites/", "POST", tsInitXML, ts_token);
            string site_id = "";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(tsResult);
            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        // The last child of the reply root decides the id.
                        site_id = node2.Attributes["id"].Value;
                    }
                }
            }
            return site_id;
        }

        /* Opens an upload session and returns its id */
        private string tsUploadStart()
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            // Posts with an empty payload, so tsWebRequest sends no body.
            string tsResult = tsWebRequest(_tsServer + "/api/2.0/sites/" + ts_site_id + "/fileUploads", "POST", "", ts_token);
            // Element 0 of getUploadSession is the uploadSessionId attribute; if it is empty, the
            // appends post to ".../fileUploads/".
            return getUploadSession(tsResult)[0].ToString();
        }

        /* Sends the file in 1 KB chunks to the upload session and returns the size the server reports */
        private string tsUploadAppend(string upload_session_id, string file_path, string twb_name, string twb_project)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string file_size = "";
            string tsResult = "";
            string file_name = Path.GetFileName(file_path);
            // The file is opened read-only and read forward one chunk at a time.
            FileStream file_stream = new FileStream(file_path, FileMode.Open, FileAccess.Read);
            int chunk_size = 1024;
            // Rounds up, so a 2,500-byte file gives 3 chunks, and a 60,000,001-byte file gives
            // 58,594 chunks with 769 bytes in the last one.
            int chunk_count = (int)Math.Ceiling((double)file_stream.Length / (double)chunk_size);
            for (int chunk = 0; chunk < chunk_count; chunk++)
            {
                int offset = chunk * chunk_size;
                // The last chunk is cut to the bytes left: for 2,500 bytes, the third chunk at
                // offset 2,048 gets min(3,072, 2,500) − 2,048 = 452 bytes.
                byte[] chunk_bytes = new byte[(int)(offset + chunk_size > file_stream.Length ? file_stream.Length : offset + chunk_size) - offset];
                file_stream.Read(chunk_bytes, 0, chunk_bytes.Length);
                HttpWebRequest request = WebRequest.Create(_tsServer + "/api/2.0/sites/" + ts_site_id + "/fileUploads/" + upload_session_id) as HttpWebRequest;
                request.Method = "POST";
                request.Headers.Add("X-Tableau-Auth", ts_token);
                request.KeepAlive = true;
                // The boundary is the current tick count in hex after a run of dashes, made new
                // for each chunk's request.
                string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
                request.ContentType = "multipart/mixed; boundary=" + boundary;
                Stream body = new MemoryStream();
                byte[] boundary_bytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                // Each chunk request has two parts, an empty request_payload part and then a
                // tableau_file part carrying the chunk with the file's name, and it ends with the
                // closing boundary.
                string payload_header = "--" + boundary + "\r\nContent-Disposition: name=\"request_payload\"\nContent-Type: text/xml\r\n\r\n";
                byte[] payload_bytes = Encoding.UTF8.GetBytes(payload_header);
                body.Write(payload_bytes, 0, payload_bytes.Length);
                body.Write(boundary_bytes, 0, boundary_bytes.Length);
                string file_header = "Content-Disposition: name=\"tableau_file\"; filename=\"" + file_name + "\"\nContent-Type: application/octet-stream\r\n\r\n";
                byte[] file_header_bytes = Encoding.UTF8.GetBytes(file_header);
                body.Write(file_header_bytes, 0, file_header_bytes.Length);
                body.Write(chunk_bytes, 0, chunk_bytes.Length);
                byte[] end_bytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
                body.Write(end_bytes, 0, end_bytes.Length);
                // ContentLength must be known before GetRequestStream, so the body is assembled in
                // a MemoryStream and copied into a byte array of that length.
                request.ContentLength = body.Length;
                body.Position = 0L;
                byte[] request_bytes = new byte[body.Length];
                body.Read(request_bytes, 0, request_bytes.Length);
                body.Close();
                // The reply below is read before the next chunk starts, so the chunks reach the
                // session in file order.
                request.GetRequestStream().Write(request_bytes, 0, request_bytes.Length);
                try
                {
                    HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                    Stream response_stream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(response_stream, Encoding.UTF8);
                    tsResult = reader.ReadToEnd();
                    response_stream.Close();
                    reader.Close();
                    response.Close();
                    reader.Dispose();
                    response_stream.Dispose();
                }
                catch (WebException ex)
                {
                    // A failed chunk leaves "ERROR: " and the status description in tsResult
                    // instead of XML.
                    tsResult = "ERROR: " + ((HttpWebResponse)ex.Response).StatusDescription.ToString();
                }
                // Each reply is parsed for fileSize. After a failed chunk the "ERROR: " text is
                // not XML, so LoadXml throws XmlException and the remaining chunks are not sent.
                file_size = getUploadSessionSize(tsResult)[0].ToString();
            }
            file_stream.Close();
            // Returns the fileSize reported after the last chunk.
            return file_size;
        }

        /* Commits the upload session as a workbook */
        private string tsUploadAppendClose(string upload_session_id, string file_path, string twb_name, string twb_project)
        {
            // Commits the session as a workbook, signing in again for its own token.
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsResult = "";
            string extension = Path.GetExtension(file_path).TrimStart('.');
            // Path.GetExtension keeps the leading dot, which is trimmed, so for "Sales.twbx" the
            // query carries workbookType=twbx.
            HttpWebRequest request = WebRequest.Create(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks?uploadSessionId=" + upload_session_id + "&workbookType=" + extension) as HttpWebRequest;
            request.Method = "POST";
            request.Headers.Add("X-Tableau-Auth", ts_token);
            request.KeepAlive = true;
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            request.ContentType = "multipart/mixed; boundary=" + boundary;
            Stream body = new MemoryStream();
            string payload = "--" + boundary + "\r\nContent-Disposition: name=\"request_payload\"\nContent-Type: text/xml\r\n\r\n";
            string project_id = tsGetProjectIdByName(twb_project);
            // The commit carries only the request_payload part. The workbook name is escaped with
            // SecurityElement.Escape, so "A & B" becomes "A &amp; B"; showTabs is fixed to true,
            // and the project id is looked up by name.
            payload = payload + "<tsRequest><workbook name = \"" + SecurityElement.Escape(twb_name) + "\" showTabs = \"true\"><project id = \"" + project_id + "\" /></workbook></tsRequest>";
            byte[] payload_bytes = Encoding.UTF8.GetBytes(payload);
            body.Write(payload_bytes, 0, payload_bytes.Length);
            // With no file part, the payload is followed straight by the closing boundary.
            byte[] end_bytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
            body.Write(end_bytes, 0, end_bytes.Length);
            request.ContentLength = body.Length;
            body.Position = 0L;
            byte[] request_bytes = new byte[body.Length];
            body.Read(request_bytes, 0, request_bytes.Length);
            body.Close();
            request.GetRequestStream().Write(request_bytes, 0, request_bytes.Length);
            try
            {
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                Stream response_stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(response_stream, Encoding.UTF8);
                tsResult = reader.ReadToEnd();
                response_stream.Close();
                reader.Close();
                response.Close();
                reader.Dispose();
                response_stream.Dispose();
            }
            catch (WebException ex)
            {
                tsResult = "ERROR: " + ((HttpWebResponse)ex.Response).StatusDescription.ToString();
                return tsResult;
            }
            // When a reply arrives, returns element 0 of getUploadResponse, the status word
            // "success" or "error", not the new workbook's id.
            return getUploadResponse(tsResult)[0].ToString();
        }

        /* Publishes a workbook in one request, overwriting an existing one; returns its id or an error text */
        private string tsUploadSingle(string file_path, string twb_name, string twb_project)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsResult = "";
            string file_name = Path.GetFileName(file_path);
            // Keeps the dot, so the test below compares against ".twb".
            string extension = Path.GetExtension(file_path);
            // The query asks the server to overwrite a workbook of the same name; the body gives
            // the name, showTabs and project as the chunked commit does.
            HttpWebRequest request = WebRequest.Create(_tsServer + "/api/2.0/sites/" + ts_site_id + "/workbooks?overwrite=true") as HttpWebRequest;
            request.Method = "POST";
            request.Headers.Add("X-Tableau-Auth", ts_token);
            request.KeepAlive = true;
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            request.ContentType = "multipart/mixed; boundary=" + boundary;
            Stream body = new MemoryStream();
            byte[] boundary_bytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            string payload = "--" + boundary + "\r\nContent-Disposition: name=\"request_payload\"\nContent-Type: text/xml\r\n\r\n";
            string project_id = tsGetProjectIdByName(twb_project);
            payload = payload + "<tsRequest><workbook name = \"" + SecurityElement.Escape(twb_name) + "\" showTabs = \"true\"><project id = \"" + project_id + "\" /></workbook></tsRequest>";
            byte[] payload_bytes = Encoding.UTF8.GetBytes(payload);
            body.Write(payload_bytes, 0, payload_bytes.Length);
            // A boundary line separates the XML payload part from the file part.
            body.Write(boundary_bytes, 0, boundary_bytes.Length);
            string file_header = "";
            // A .twb part is labelled application/xml and anything else application/octet-stream;
            // both use the part name tableau_workbook.
            if (extension.Equals(".twb"))
            {
                file_header = "Content-Disposition: name=\"tableau_workbook\"; filename=\"" + file_name + "\"\r\n";
                file_header += "Content-Type: application/xml\r\n\r\n";
            }
            else
            {
                file_header = "Content-Disposition: name=\"tableau_workbook\"; filename=\"" + file_name + "\"\r\n";
                file_header += "Content-Type: application/octet-stream\r\n\r\n";
            }
            byte[] file_header_bytes = Encoding.UTF8.GetBytes(file_header);
            body.Write(file_header_bytes, 0, file_header_bytes.Length);
            // The whole file goes into the in-memory body, which is copied again into
            // request_bytes, so memory use is about twice the file size, for files up to
            // 60,000,000 bytes.
            FileStream file_stream = new FileStream(file_path, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[1024];
            int read = 0;
            while ((read = file_stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                body.Write(buffer, 0, read);
            }
            byte[] end_bytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
            body.Write(end_bytes, 0, end_bytes.Length);
            file_stream.Close();
            request.ContentLength = body.Length;
            body.Position = 0L;
            byte[] request_bytes = new byte[body.Length];
            body.Read(request_bytes, 0, request_bytes.Length);
            body.Close();
            request.GetRequestStream().Write(request_bytes, 0, request_bytes.Length);
            try
            {
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                Stream response_stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(response_stream, Encoding.UTF8);
                tsResult = reader.ReadToEnd();
                response_stream.Close();
                reader.Close();
                response.Close();
                reader.Dispose();
                response_stream.Dispose();
            }
            catch (WebException) { }
            // The WebException is swallowed above, so a refused connection and an error status
            // both leave tsResult empty and end in this fixed message.
            if (tsResult.Length < 2)
            {
                tsResult = "ERROR: Unable to connect to Tableau Server.";
            }
            else
            {
                // An error element gives "ERROR: code - summary - detail", and success gives
                // element 1, the workbook id.
                ArrayList upload_response = getUploadResponse(tsResult);
                if (upload_response[0].ToString().Equals("error"))
                {
                    tsResult = "ERROR: " + upload_response[1].ToString() + " - " + upload_response[2].ToString() + " - " + upload_response[3].ToString();
                }
                else
                {
                    tsResult = upload_response[1].ToString();
                }
            }
            return tsResult;
        }

        /* Publishes a data source in one request, overwriting an existing one */
        private string tsUploadSingleDS(string file_path, string twb_name, string twb_project, string con_user, string con_pass, string con_emb)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsResult = "";
            string file_name = Path.GetFileName(file_path);
            // The query asks the server to overwrite a data source of the same name.
            HttpWebRequest request = WebRequest.Create(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources?overwrite=true") as HttpWebRequest;
            request.Method = "POST";
            request.Headers.Add("X-Tableau-Auth", ts_token);
            request.KeepAlive = true;
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            request.ContentType = "multipart/mixed; boundary=" + boundary;
            Stream body = new MemoryStream();
            byte[] boundary_bytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            string payload = "--" + boundary + "\r\nContent-Disposition: name=\"request_payload\"\nContent-Type: text/xml\r\n\r\n";
            string project_id = tsGetProjectIdByName(twb_project);
            // The payload carries the name, the connection credentials and the project; the user,
            // password and embed flag are each escaped with SecurityElement.Escape before being
            // placed in attributes.
            payload = payload + "<tsRequest><datasource name = \"" + SecurityElement.Escape(twb_name) + "\" ><connectionCredentials  name = \"" + SecurityElement.Escape(con_user) + "\" password = \"" + SecurityElement.Escape(con_pass) + "\" embed = \"" + SecurityElement.Escape(con_emb) + "\" /><project id = \"" + project_id + "\" /></datasource></tsRequest>";
            byte[] payload_bytes = Encoding.UTF8.GetBytes(payload);
            body.Write(payload_bytes, 0, payload_bytes.Length);
            body.Write(boundary_bytes, 0, boundary_bytes.Length);
            // The file part is named tableau_datasource and is always sent as
            // application/octet-stream, whatever the extension.
            string file_header = "Content-Disposition: name=\"tableau_datasource\"; filename=\"" + file_name + "\"\nContent-Type: application/octet-stream\r\n\r\n";
            byte[] file_header_bytes = Encoding.UTF8.GetBytes(file_header);
            body.Write(file_header_bytes, 0, file_header_bytes.Length);
            FileStream file_stream = new FileStream(file_path, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[1024];
            int read = 0;
            while ((read = file_stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                body.Write(buffer, 0, read);
            }
            byte[] end_bytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
            body.Write(end_bytes, 0, end_bytes.Length);
            file_stream.Close();
            request.ContentLength = body.Length;
            body.Position = 0L;
            byte[] request_bytes = new byte[body.Length];
            body.Read(request_bytes, 0, request_bytes.Length);
            body.Close();
            request.GetRequestStream().Write(request_bytes, 0, request_bytes.Length);
            try
            {
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                Stream response_stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(response_stream, Encoding.UTF8);
                tsResult = reader.ReadToEnd();
                response_stream.Close();
                reader.Close();
                response.Close();
                reader.Dispose();
                response_stream.Dispose();
                // Returns the status word from getUploadResponse, "success" or "error", rather
                // than the data source id.
                return getUploadResponse(tsResult)[0].ToString();
            }
            catch (WebException ex)
            {
                // An error reply returns "ERROR: " and the status description.
                tsResult = "ERROR: " + ((HttpWebResponse)ex.Response).StatusDescription.ToString();
                return tsResult;
            }
        }

        /* Commits the upload session as a data source with its connection credentials */
        private string tsUploadAppendCloseDS(string upload_session_id, string file_path, string twb_name, string twb_project, string con_user, string con_pass, string con_emb)
        {
            ArrayList tsRequest = tsLogin();
            string ts_token = tsRequest[0].ToString();
            string ts_site_id = tsRequest[1].ToString();
            string tsResult = "";
            string extension = Path.GetExtension(file_path).TrimStart('.');
            // datasourceType takes Path.GetExtension without its dot, as in "tdsx".
            HttpWebRequest request = WebRequest.Create(_tsServer + "/api/2.0/sites/" + ts_site_id + "/datasources?uploadSessionId=" + upload_session_id + "&datasourceType=" + extension) as HttpWebRequest;
            request.Method = "POST";
            request.Headers.Add("X-Tableau-Auth", ts_token);
            request.KeepAlive = true;
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            request.ContentType = "multipart/mixed; boundary=" + boundary;
            Stream body = new MemoryStream();
            string payload = "--" + boundary + "\r\nContent-Disposition: name=\"request_payload\"\nContent-Type: text/xml\r\n\r\n";
            string project_id = tsGetProjectIdByName(twb_project);
            // Same payload as tsUploadSingleDS; only the query differs, naming the upload session
            // and type instead of asking to overwrite.
            payload = payload + "<tsRequest><datasource name = \"" + SecurityElement.Escape(twb_name) + "\" ><connectionCredentials  name = \"" + SecurityElement.Escape(con_user) + "\" password = \"" + SecurityElement.Escape(con_pass) + "\" embed = \"" + SecurityElement.Escape(con_emb) + "\" /><project id = \"" + project_id + "\" /></datasource></tsRequest>";
            byte[] payload_bytes = Encoding.UTF8.GetBytes(payload);
            body.Write(payload_bytes, 0, payload_bytes.Length);
            byte[] end_bytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
            body.Write(end_bytes, 0, end_bytes.Length);
            request.ContentLength = body.Length;
            body.Position = 0L;
            byte[] request_bytes = new byte[body.Length];
            body.Read(request_bytes, 0, request_bytes.Length);
            body.Close();
            request.GetRequestStream().Write(request_bytes, 0, request_bytes.Length);
            try
            {
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                Stream response_stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(response_stream, Encoding.UTF8);
                tsResult = reader.ReadToEnd();
                response_stream.Close();
                reader.Close();
                response.Close();
                reader.Dispose();
                response_stream.Dispose();
            }
            catch (WebException ex)
            {
                tsResult = "ERROR: " + ((HttpWebResponse)ex.Response).StatusDescription.ToString();
                return tsResult;
            }
            // Returns the status word, as tsUploadAppendClose does.
            return getUploadResponse(tsResult)[0].ToString();
        }

        private string getUploadXML()
        {
            using (XmlWriter writer = XmlWriter.Create("upload.xml"))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tsRequest");
                writer.WriteStartElement("credentials");
                writer.WriteAttributeString("name", _tsUserName);
                writer.WriteAttributeString("password", _tsUserPwd);
                writer.WriteStartElement("site");
                writer.WriteAttributeString("contentUrl", "");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            return XElement.Load("upload.xml").ToString();
        }

        private static ArrayList getUploadSession(string init_xml)
        {
            string upload_session_id = "", ts_site = "", ts_user = "";
            ArrayList upload_session = new ArrayList();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(init_xml);
            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        try
                        {
                            // The uploadSessionId attribute sits on each child of the reply root.
                            // A child without it throws NullReferenceException, which is
                            // swallowed, and the earlier value stays.
                            upload_session_id = node2.Attributes["uploadSessionId"].Value;
                        }
                        catch (Exception) { }
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            if (node3.Name == "site") { ts_site = node3.Attributes["id"].Value; }
                            if (node3.Name == "user") { ts_user = node3.Attributes["id"].Value; }
                        }
                    }
                }
            }
            // Positions 1 and 2 hold the site and user ids from children named site and user,
            // empty when absent.
            upload_session.Add(upload_session_id);
            upload_session.Add(ts_site);
            upload_session.Add(ts_user);
            return upload_session;
        }

        private static ArrayList getUploadSessionSize(string init_xml)
        {
            string file_size = "", ts_site = "", ts_user = "";
            ArrayList upload_session = new ArrayList();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(init_xml);
            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        try
                        {
                            // Same walk as getUploadSession, reading fileSize from the children of
                            // the reply root.
                            file_size = node2.Attributes["fileSize"].Value;
                        }
                        catch (Exception) { }
                        foreach (XmlNode node3 in node2.ChildNodes)
                        {
                            if (node3.Name == "site") { ts_site = node3.Attributes["id"].Value; }
                            if (node3.Name == "user") { ts_user = node3.Attributes["id"].Value; }
                        }
                    }
                }
            }
            upload_session.Add(file_size);
            upload_session.Add(ts_site);
            upload_session.Add(ts_user);
            return upload_session;
        }

        /* Returns status ("success" or "error") followed by id, name, contentUrl or by code, summary, detail */
        private static ArrayList getUploadResponse(string init_xml)
        {
            string first = "", second = "", third = "", status = "";
            ArrayList upload_response = new ArrayList();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(init_xml);
            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("/"))
            {
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        // An error element fills code, summary and detail and skips the success
                        // branch through continue.
                        if (node2.Name == "error")
                        {
                            status = "error";
                            first = node2.Attributes["code"].Value;
                            foreach (XmlNode node3 in node2.ChildNodes)
                            {
                                if (node3.Name == "summary") { second = node3.InnerText; }
                                if (node3.Name == "detail") { third = node3.InnerText; }
                            }
                            continue;
                        }
                        try
                        {
                            // status becomes "success" before the attributes are read, so a child
                            // lacking id, name or contentUrl still reports success with whatever
                            // fields were read before the throw.
                            status = "success";
                            first = node2.Attributes["id"].Value;
                            second = node2.Attributes["name"].Value;
                            third = node2.Attributes["contentUrl"].Value;
                        }
                        catch (Exception) { }
                    }
                }
            }
            // Always four entries; with several children, the last one processed sets them.
            upload_response.Add(status);
            upload_response.Add(first);
            upload_response.Add(second);
            upload_response.Add(third);
            return upload_response;
        }

        /// <summary>
        /// Shared request helper. It returns the response body, and throws the WebException of a
        /// request that failed.
        /// </summary>
        public static string tsWebRequest(string Url, string Method, string payload, string ts_token)
        {
            string result;
            // WebRequest.Create gives an HttpWebRequest for http and https URLs; for another
            // scheme the as-cast yields null, so _tsServer must start with one of those.
            HttpWebRequest request = WebRequest.Create(Url) as HttpWebRequest;
            request.Method = Method;
            if (ts_token != "")
            {
                request.Headers.Add("X-Tableau-Auth", ts_token);
            }
            // Every request, GET and DELETE included, is labelled text/xml.
            request.ContentType = "text/xml";
            // Only a POST with a non-empty payload gets a body, and ContentLength is set from the
            // UTF-8 byte count before the stream is opened. GET, DELETE and tsUploadStart's empty
            // POST go without a body.
            if (payload.Length > 0 && Method == "POST")
            {
                byte[] payload_bytes = Encoding.UTF8.GetBytes(payload);
                request.ContentLength = payload_bytes.Length;
                request.GetRequestStream().Write(payload_bytes, 0, payload_bytes.Length);
            }
            try
            {
                // GetResponse throws WebException for an error status as well as for a failed
                // connection, so only a successful reply is read here.
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                Stream response_stream = response.GetResponseStream();
                // The body is decoded as UTF-8, whatever charset the reply declares.
                StreamReader reader = new StreamReader(response_stream, Encoding.UTF8);
                result = reader.ReadToEnd();
                response_stream.Close();
                reader.Close();
                response.Close();
                reader.Dispose();
                response_stream.Dispose();
            }
            catch (WebException)
            {
                // An error reply or a failed connection goes to the caller as the WebException,
                // whose Response (when there is one) holds the server's error.
                throw;
            }
            // Callers pass the text to XmlDocument.LoadXml, so a reply that is not XML throws
            // XmlException there.
            return result;
        }

        private struct workbook
        {
            public string id;
            public string name;
            public string project_id;
            public string project_name;
            public string owner_id;
        }
    }
}
