// Stand-in for Tableau Server, not the real product: publishing workbooks and data sources, in one
// multipart request or through file uploads, and reading views and connections from the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace TableauStub
{
    public class ts_part
    {
        public string name = "", file_name = "";
        public byte[] data;
    }

    public partial class TableauServer
    {
        private class ts_upload
        {
            public string file_name;
            public MemoryStream data = new MemoryStream();
        }

        private readonly Dictionary<string, ts_upload> uploads = new Dictionary<string, ts_upload>();

        private void add_upload_routes()
        {
            add_route("POST", "sites/{site}/fileUploads", call =>
            {
                string upload_id = Guid.NewGuid().ToString("N");
                uploads[upload_id] = new ts_upload();
                add(call.response, "fileUpload", "uploadSessionId", upload_id, "fileSize", "0");
            });
            add_route("POST", "sites/{site}/fileUploads/{upload}", call =>
            {
                ts_upload upload = find_upload(call.args["upload"]);
                ts_part part = find_part(read_multipart(call), "tableau_file");
                upload.file_name = part.file_name;
                upload.data.Write(part.data, 0, part.data.Length);
                add(call.response, "fileUpload", "uploadSessionId", call.args["upload"], "fileSize", upload.data.Length.ToString());
            });
        }

        private ts_upload find_upload(string upload_id)
        {
            ts_upload upload;
            if (!uploads.TryGetValue(upload_id, out upload))
            {
                throw ts_fault.not_found("upload session " + upload_id);
            }
            return upload;
        }

        /* Publishes a workbook or data source (kind) into list; answers the item, replaced when overwrite=true */
        private ts_content publish(ts_call call, string kind, List<ts_content> list)
        {
            List<ts_part> parts = read_multipart(call);
            XmlDocument payload = new XmlDocument();
            payload.LoadXml(Encoding.UTF8.GetString(find_part(parts, "request_payload").data));
            XmlElement request = (XmlElement)payload.GetElementsByTagName(kind)[0];
            string content_name = request.GetAttribute("name");
            ts_project project = find_project(call.site, ((XmlElement)request.GetElementsByTagName("project")[0]).GetAttribute("id"));
            string upload_id = call.context.Request.QueryString["uploadSessionId"];
            ts_part file = new ts_part();
            if (upload_id != null)
            {
                ts_upload upload = find_upload(upload_id);
                // workbookType or datasourceType names the uploaded file's type, without a dot.
                string type = call.context.Request.QueryString[kind + "Type"];
                if ("." + type != Path.GetExtension(upload.file_name))
                {
                    throw new ts_fault(400, "400000", "Bad Request: " + kind + "Type " + type + " is not the type of " + upload.file_name);
                }
                uploads.Remove(upload_id);
                file.file_name = upload.file_name;
                file.data = upload.data.ToArray();
            }
            else
            {
                file = find_part(parts, "tableau_" + kind);
            }
            XmlDocument document = read_document(file);
            ts_content content = list.Find(c => c.name == content_name && c.project == project);
            if (content != null && call.context.Request.QueryString["overwrite"] != "true")
            {
                throw new ts_fault(409, "409004", "Conflict: " + content_name + " exists in that project");
            }
            if (content == null)
            {
                content = new ts_content();
                list.Add(content);
            }
            content.name = content_name;
            content.project = project;
            content.owner_id = call.user.id;
            content.show_tabs = request.GetAttribute("showTabs");
            content.file_name = file.file_name;
            content.data = file.data;
            content.views.Clear();
            foreach (XmlElement sheet in document.SelectNodes("//worksheet[@name] | //dashboard[@name]"))
            {
                ts_view view = new ts_view();
                view.name = sheet.GetAttribute("name");
                content.views.Add(view);
            }
            content.connections.Clear();
            foreach (XmlElement source in document.SelectNodes("//connection[@server]"))
            {
                ts_connection connection = new ts_connection();
                connection.type = source.GetAttribute("class");
                connection.server_address = source.GetAttribute("server");
                connection.server_port = source.GetAttribute("port");
                connection.user_name = source.GetAttribute("username");
                content.connections.Add(connection);
            }
            // A data source's commit of an upload session carries the connection's credentials.
            foreach (XmlElement credentials in request.GetElementsByTagName("connectionCredentials"))
            {
                foreach (ts_connection connection in content.connections)
                {
                    connection.user_name = credentials.GetAttribute("name");
                    connection.password = credentials.GetAttribute("password");
                }
            }
            XmlElement first_connection = (XmlElement)document.SelectSingleNode("//connection");
            content.type = first_connection == null ? "" : first_connection.GetAttribute("class");
            return content;
        }

        /* The file's XML; a .twbx or .tdsx is a zip holding the .twb or .tds */
        private static XmlDocument read_document(ts_part file)
        {
            XmlDocument document = new XmlDocument();
            string extension = Path.GetExtension(file.file_name).ToLowerInvariant();
            try
            {
                if (extension == ".twbx" || extension == ".tdsx")
                {
                    using (ZipArchive archive = new ZipArchive(new MemoryStream(file.data)))
                    {
                        ZipArchiveEntry entry = archive.Entries.First(e => e.Name.EndsWith(extension.Substring(0, 4), StringComparison.OrdinalIgnoreCase));
                        using (Stream entry_stream = entry.Open())
                        {
                            document.Load(entry_stream);
                        }
                    }
                }
                else
                {
                    document.Load(new MemoryStream(file.data));
                }
            }
            catch (Exception ex)
            {
                throw new ts_fault(400, "400011", "Bad Request: " + file.file_name + " is not a workbook or data source (" + ex.Message + ")");
            }
            return document;
        }

        private static ts_part find_part(List<ts_part> parts, string name)
        {
            ts_part part = parts.Find(p => p.name == name);
            if (part == null)
            {
                throw new ts_fault(400, "400000", "Bad Request: no part " + name);
            }
            return part;
        }

        /* The parts of a multipart body, read as bytes: each header ends at the first blank line, and
           its data at the next CRLF and boundary */
        private static List<ts_part> read_multipart(ts_call call)
        {
            string content_type = call.context.Request.ContentType ?? "";
            int at = content_type.IndexOf("boundary=");
            if (at < 0)
            {
                throw new ts_fault(400, "400000", "Bad Request: not multipart");
            }
            string boundary = content_type.Substring(at + 9).Trim('"');
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] data_delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            byte[] blank_line = Encoding.ASCII.GetBytes("\r\n\r\n");
            byte[] body = call.body;
            List<ts_part> parts = new List<ts_part>();
            int start = body.AsSpan().IndexOf(delimiter);
            while (start >= 0 && start + delimiter.Length + 2 <= body.Length && body[start + delimiter.Length] != '-')
            {
                int header_start = start + delimiter.Length;
                int header_end = index_of(body, blank_line, header_start);
                int data_end = header_end < 0 ? -1 : index_of(body, data_delimiter, header_end + 4);
                if (data_end < 0)
                {
                    throw new ts_fault(400, "400000", "Bad Request: broken multipart body");
                }
                string header = Encoding.UTF8.GetString(body, header_start, header_end - header_start);
                ts_part part = new ts_part();
                Match name = Regex.Match(header, "(?<![a-z])name=\"([^\"]*)\"");
                Match file_name = Regex.Match(header, "filename=\"([^\"]*)\"");
                part.name = name.Success ? name.Groups[1].Value : "";
                part.file_name = file_name.Success ? file_name.Groups[1].Value : "";
                part.data = body.AsSpan(header_end + 4, data_end - header_end - 4).ToArray();
                parts.Add(part);
                start = data_end + 2;
            }
            return parts;
        }

        private static int index_of(byte[] body, byte[] pattern, int from)
        {
            int found = body.AsSpan(from).IndexOf(pattern);
            return found < 0 ? -1 : found + from;
        }
    }
}
