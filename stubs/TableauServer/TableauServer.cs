// Stand-in for Tableau Server, not the real product: an HttpListener that answers the web interface
// calls tableau_controller makes (../shared/tableau-routes.md), from state kept in memory. This file
// holds the start, the routing, the token check and the replies; the *Routes.cs files hold the routes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace TableauStub
{
    /* A reply with an error status: 400, 401, 404 or 409 */
    public class ts_fault : Exception
    {
        public int status;
        public string code;

        public ts_fault(int status, string code, string summary) : base(summary)
        {
            this.status = status;
            this.code = code;
        }

        public static ts_fault not_found(string what)
        {
            // Every not-found answer carries code 404000 in this stub, whereas Tableau Server
            // gives codes that tell which kind of resource is missing.
            return new ts_fault(404, "404000", "Resource Not Found: " + what);
        }
    }

    /* One request: its path values, the site and user it is for, and the reply being built */
    public class ts_call
    {
        public HttpListenerContext context;
        public Dictionary<string, string> args = new Dictionary<string, string>();
        public ts_site site;
        public ts_user user;
        public byte[] body;
        public XmlElement response;
        public byte[] file_bytes;
        public string file_name;

        /* The first element of that name in the request's XML body */
        public XmlElement request_element(string name)
        {
            XmlDocument request_doc = new XmlDocument();
            try
            {
                request_doc.LoadXml(Encoding.UTF8.GetString(body));
            }
            catch (XmlException)
            {
                throw new ts_fault(400, "400000", "Bad Request: the body is not XML");
            }
            XmlElement element = request_doc.GetElementsByTagName(name)[0] as XmlElement;
            if (element == null)
            {
                throw new ts_fault(400, "400000", "Bad Request: no " + name + " element");
            }
            return element;
        }
    }

    public partial class TableauServer
    {
        private delegate void route_handler(ts_call call);

        private class route
        {
            public string method;
            public string[] parts;
            public bool open;
            public route_handler handler;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<route> routes = new List<route>();
        private readonly string admin_name, admin_password;
        private readonly List<ts_site> sites = new List<ts_site>();
        private readonly Dictionary<string, ts_user> tokens = new Dictionary<string, ts_user>();

        public TableauServer(int port, string admin_name, string admin_password)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.admin_name = admin_name;
            this.admin_password = admin_password;
            add_site("Default", "");
            add_site_routes();
            add_user_routes();
            add_project_routes();
            add_upload_routes();
            add_workbook_routes();
            add_datasource_routes();
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        /* A pattern's parts are literals or {names}; {site} must name a site that exists */
        private void add_route(string method, string pattern, route_handler handler, bool open = false)
        {
            route new_route = new route();
            new_route.method = method;
            new_route.parts = pattern.Split('/');
            new_route.open = open;
            new_route.handler = handler;
            routes.Add(new_route);
        }

        /* Requests are answered one at a time, so the state needs no lock */
        private void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }

        private void answer(HttpListenerContext context)
        {
            XmlDocument reply_doc = new XmlDocument();
            ts_call call = new ts_call();
            call.context = context;
            call.response = reply_doc.CreateElement("tsResponse");
            reply_doc.AppendChild(call.response);
            // Success is 200 for every method but DELETE in this stub, whereas Tableau Server
            // answers 201 Created to calls that create something, such as a new site or user.
            int status = 200;
            try
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                call.body = body.ToArray();
                route found = match(context.Request, call);
                if (!found.open)
                {
                    string token = context.Request.Headers["X-Tableau-Auth"] ?? "";
                    // A token is accepted here whatever site the path names, whereas a Tableau
                    // Server token is good only for the site it signed in to.
                    if (!tokens.TryGetValue(token, out call.user))
                    {
                        throw new ts_fault(401, "401002", "Unauthorized Access: no valid token");
                    }
                }
                if (call.args.ContainsKey("site"))
                {
                    call.site = sites.Find(s => s.id == call.args["site"]);
                    if (call.site == null)
                    {
                        throw ts_fault.not_found("site " + call.args["site"]);
                    }
                }
                found.handler(call);
                if (context.Request.HttpMethod == "DELETE")
                {
                    status = 204;
                }
            }
            catch (ts_fault fault)
            {
                status = fault.status;
                call.file_bytes = null;
                call.response.RemoveAll();
                XmlElement error = add(call.response, "error", "code", fault.code);
                add(error, "summary").InnerText = fault.Message;
                add(error, "detail").InnerText = fault.Message;
            }
            catch (Exception ex)
            {
                status = 400;
                call.file_bytes = null;
                call.response.RemoveAll();
                XmlElement error = add(call.response, "error", "code", "400000");
                add(error, "summary").InnerText = "Bad Request";
                add(error, "detail").InnerText = ex.Message;
            }
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            byte[] reply_bytes = new byte[0];
            if (call.file_bytes != null)
            {
                reply_bytes = call.file_bytes;
                response.ContentType = "application/octet-stream";
                response.AddHeader("Content-Disposition", "attachment; filename=\"" + call.file_name + "\"");
            }
            else if (status != 204)
            {
                reply_bytes = Encoding.UTF8.GetBytes(reply_doc.OuterXml);
                response.ContentType = "application/xml; charset=utf-8";
            }
            response.ContentLength64 = reply_bytes.Length;
            response.OutputStream.Write(reply_bytes, 0, reply_bytes.Length);
            response.Close();
        }

        private route match(HttpListenerRequest request, ts_call call)
        {
            string path = request.Url.AbsolutePath;
            // Only the REST API version 2.0 prefix is answered in this stub, so a path with any
            // other version number gives 404, whereas Tableau Server also serves later API
            // versions.
            if (!path.StartsWith("/api/2.0/"))
            {
                throw ts_fault.not_found(path);
            }
            string[] parts = path.Substring("/api/2.0/".Length).TrimEnd('/').Split('/');
            foreach (route candidate in routes)
            {
                if (candidate.method != request.HttpMethod || candidate.parts.Length != parts.Length)
                {
                    continue;
                }
                Dictionary<string, string> args = new Dictionary<string, string>();
                bool fits = true;
                for (int i = 0; i < parts.Length && fits; i++)
                {
                    string part = Uri.UnescapeDataString(parts[i]);
                    if (candidate.parts[i].StartsWith("{"))
                    {
                        args[candidate.parts[i].Trim('{', '}')] = part;
                    }
                    else
                    {
                        fits = candidate.parts[i] == part;
                    }
                }
                if (fits)
                {
                    call.args = args;
                    return candidate;
                }
            }
            throw ts_fault.not_found(request.HttpMethod + " " + path);
        }

        /* Appends an element with the given name and value pairs; a null value is left out */
        public static XmlElement add(XmlNode parent, string name, params string[] attributes)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            for (int i = 0; i + 1 < attributes.Length; i += 2)
            {
                if (attributes[i + 1] != null)
                {
                    element.SetAttribute(attributes[i], attributes[i + 1]);
                }
            }
            parent.AppendChild(element);
            return element;
        }

        /* The item of that id in the list, or a 404 */
        private static T find<T>(List<T> list, Predicate<T> test, string what) where T : class
        {
            T found = list.Find(test);
            if (found == null)
            {
                throw ts_fault.not_found(what);
            }
            return found;
        }
    }
}
