// Part of the back-office stand-in: starts the TDS endpoint and the FileService2.asmx image upload endpoint.
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace GarrozoServer;

public sealed class BackOffice : IDisposable
{
    static readonly XNamespace Tempuri = "http://tempuri.org/";
    TdsServer tds;
    HttpListener http;

    public int TdsPort { get; private set; }
    public int HttpPort { get; private set; }
    public string DataSource => "127.0.0.1," + TdsPort;
    public string ImageServiceUrl => $"http://127.0.0.1:{HttpPort}/FileService2.asmx";
    public string UploadDir { get; private set; }
    public Store Store { get; private set; }

    public static BackOffice Start(int tdsPort = 0, int httpPort = 0, string seedPath = null, string uploadDir = null)
    {
        var b = new BackOffice
        {
            Store = Store.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json")),
            UploadDir = Path.GetFullPath(uploadDir ?? "uploads"),
        };
        b.tds = new TdsServer(b.Store, tdsPort);
        b.TdsPort = b.Store.TdsPort = b.tds.Port;
        if (httpPort == 0)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            httpPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
        }
        b.HttpPort = httpPort;
        b.http = new HttpListener();
        b.http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
        b.http.Start();
        new Thread(() =>
        {
            try { while (true) { var c = b.http.GetContext(); ThreadPool.QueueUserWorkItem(_ => b.Upload(c)); } }
            catch { }
        }) { IsBackground = true }.Start();
        return b;
    }

    /// <summary>SOAP 1.1 UploadImage(FileName, FileType, DBKey, ImageData): writes UploadDir/DBKey/FileName.</summary>
    void Upload(HttpListenerContext c)
    {
        string body;
        int code = 200;
        try
        {
            if (!c.Request.Url.AbsolutePath.EndsWith("/FileService2.asmx", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unknown service " + c.Request.Url.AbsolutePath);
            // The call is recognised only by the path and the UploadImage element in the body, and
            // the SOAPAction header the app sends is never read, whereas an ASP.NET .asmx service
            // by default routes a SOAP 1.1 request by that header.
            var x = XDocument.Load(c.Request.InputStream).Descendants(Tempuri + "UploadImage").Single();
            string V(string n) => (string)x.Element(Tempuri + n) ?? throw new FormatException("Missing " + n);
            var data = Convert.FromBase64String(V("ImageData"));
            var dir = Path.Combine(UploadDir, Path.GetFileName(V("DBKey")));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(V("FileName"))), data);
            body = "<UploadImageResponse xmlns=\"http://tempuri.org/\"><UploadImageResult>true</UploadImageResult></UploadImageResponse>";
        }
        catch (Exception e)
        {
            code = 500;
            body = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
        }
        var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" "
            + "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
        try
        {
            c.Response.StatusCode = code;
            c.Response.ContentType = "text/xml; charset=utf-8";
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes);
            c.Response.Close();
        }
        catch { }
    }

    public void Dispose()
    {
        tds?.Dispose();
        try { http?.Close(); } catch { }
    }
}
