using System;
using System.IO;
using System.IO.Compression;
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
    protected readonly string temp_folder = Directory.CreateTempSubdirectory().FullName;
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

    /* Writes text to name in the temp folder, or when zip_name is given, a zip holding it */
    protected string WriteFile(string name, string text, string zip_name = null)
    {
        string path = Path.Combine(temp_folder, name);
        File.WriteAllText(path, text);
        if (zip_name == null)
        {
            return path;
        }
        string zip_path = Path.Combine(temp_folder, zip_name);
        using (ZipArchive archive = ZipFile.Open(zip_path, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(path, name);
        }
        return zip_path;
    }

    /* Adds to the zip an entry of random bytes that makes the zip larger than 60,000,000 bytes */
    protected static void MakeLarge(string zip_path)
    {
        byte[] filler = new byte[60000000];
        new Random(1).NextBytes(filler);
        using (ZipArchive archive = ZipFile.Open(zip_path, ZipArchiveMode.Update))
        using (Stream entry = archive.CreateEntry("Data/extract.bin", CompressionLevel.NoCompression).Open())
        {
            entry.Write(filler, 0, filler.Length);
        }
    }

    public static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public virtual void Dispose()
    {
        server.Stop();
        Directory.Delete(temp_folder, true);
    }
}
