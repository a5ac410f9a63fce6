using System;
using System.Net;
using System.Net.Sockets;
using TableauStub;
using tableauREST9_v1;
using Xunit;

// Every tableau_controller call writes temp.xml or login.xml in the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/* Starts the Tableau Server stand-in in-process on a free port for each test, and stops it after */
public abstract class TableauTest : IDisposable
{
    protected readonly string server_url;
    private readonly TableauServer server;

    protected TableauTest()
    {
        int port = FreePort();
        server = new TableauServer(port, "admin", "secret");
        server.Start();
        server_url = "http://127.0.0.1:" + port;
    }

    protected tableau_controller Admin(string site_content_url = "")
    {
        return new tableau_controller(server_url, site_content_url, "admin", "secret");
    }

    public static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        server.Stop();
    }
}
