/*
 * Builds a copy of the example site in a temporary folder, points its web.config at a
 * TwitterApiServer on a loopback port, and hosts the copy with ApplicationHost so tests can fetch
 * pages in-process. Calls cross into the hosted domain through PageHost, a MarshalByRefObject.
 * POSTs go through PostRequest, which serves a form body already held in memory. The server reads
 * its tweets from a temporary data file, so the constructor writes that file before RestartStandIn
 * starts the server, and WithData rewrites it for one test and then restores it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using TwitterApi;

namespace IxtaTo.Tests
{
    // The example site (example/default.aspx and web.config) in an ASP.NET application domain of its own, with the
    // built assemblies in its bin/, against the TwitterApi stand-in on a free loopback port.
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// The port is chosen once and every restart reuses it, so the address written into
        /// web.config by the constructor stays valid.
        /// </summary>
        private readonly int port = FreePort();
        private readonly string dataFile = Path.GetTempFileName();
        /// <summary>
        /// The original JSON text; WithData derives each variant from it and writes it back
        /// afterwards, so changes never pile up.
        /// </summary>
        private readonly string data;
        private readonly string site = Path.Combine(Path.GetTempPath(), "ixtato-site-" + Guid.NewGuid().ToString("N"));
        private readonly PageHost host;

        public Site()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "IxtaTo.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            data = File.ReadAllText(Path.Combine(root, "stubs", "TwitterApi", "tweets.json"));
            File.WriteAllText(dataFile, data);
            // StandIn is still null here, so this only starts the first server.
            RestartStandIn();
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            File.Copy(Path.Combine(root, "example", "default.aspx"), Path.Combine(site, "default.aspx"));
            File.WriteAllText(Path.Combine(site, "web.config"), File.ReadAllText(Path.Combine(root, "example", "web.config")).Replace("127.0.0.1:8089", "127.0.0.1:" + port));
            // The test assembly is copied too, because the new domain must load PageHost and
            // PostRequest from its own bin.
            foreach (string assembly in new[] { "IxtaTo.dll", "LinqToTwitter.dll", "Microsoft.SharePoint.dll", "IxtaTo.Tests.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly), Path.Combine(site, "bin", assembly));
            // The result is a proxy, so each Request call runs inside the hosted domain.
            host = (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", site);
        }

        public TwitterApiServer StandIn { get; private set; }

        /// <summary>The stand-in's port, which the site's LinqToTwitter_BaseUrl names.</summary>
        public int Port { get { return port; } }

        /// <summary>The HTML of default.aspx for the given query string.</summary>
        public string Page(string query)
        {
            return host.Request("default.aspx", query, null);
        }

        /// <summary>The HTML of default.aspx posted back from <paramref name="before"/>: its hidden inputs, with the given event target.</summary>
        public string PostBack(string query, string before, string eventTarget)
        {
            // __EVENTTARGET is written first and the page's copy is skipped below, so the field
            // appears once with the chosen value.
            StringBuilder body = new StringBuilder("__EVENTTARGET=" + HttpUtility.UrlEncode(eventTarget));
            // Expects type, then name, then value in each hidden input. Values are HTML-decoded
            // before URL-encoding, so "a&amp;b" is sent as "a%26b".
            foreach (Match input in Regex.Matches(before, "<input type=\"hidden\"[^>]*? name=\"([^\"]+)\"[^>]*? value=\"([^\"]*)\""))
                if (input.Groups[1].Value != "__EVENTTARGET")
                    body.Append("&" + HttpUtility.UrlEncode(input.Groups[1].Value) + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(input.Groups[2].Value)));
            return host.Request("default.aspx", query, body.ToString());
        }

        /// <summary>Runs <paramref name="test"/> with the stand-in's data file changed.</summary>
        public void WithData(string from, string to, Action test)
        {
            File.WriteAllText(dataFile, data.Replace(from, to));
            try
            {
                test();
            }
            finally
            {
                // Restores the original text even when the test throws, so later tests see
                // unchanged data.
                File.WriteAllText(dataFile, data);
            }
        }

        /// <summary>A new stand-in on the same port: its rate limit windows start anew.</summary>
        public void RestartStandIn()
        {
            // The old server is stopped first so that the new one can bind the same port.
            if (StandIn != null) StandIn.Stop();
            StandIn = new TwitterApiServer(port, dataFile);
            StandIn.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the caller can
            // bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        public void Dispose()
        {
            StandIn.Stop();
            File.Delete(dataFile);
            Directory.Delete(site, true);
        }
    }

    public class PageHost : MarshalByRefObject
    {
        /// <summary>The page's HTML: a GET, or with a <paramref name="body"/> a form's POST.</summary>
        public string Request(string page, string query, string body)
        {
            StringWriter html = new StringWriter();
            HttpRuntime.ProcessRequest(body == null ? new SimpleWorkerRequest(page, query, html) : new PostRequest(page, query, html, Encoding.UTF8.GetBytes(body)));
            return html.ToString();
        }

        /// <summary>
        /// A null lease never expires, so the proxy that Site holds keeps working for the whole
        /// test run.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Overrides the verb, the body and two headers so that ASP.NET parses the bytes held here into
    /// Request.Form.
    /// </summary>
    public class PostRequest : SimpleWorkerRequest
    {
        private readonly byte[] body;

        public PostRequest(string page, string query, TextWriter output, byte[] body) : base(page, query, output)
        {
            this.body = body;
        }

        public override string GetHttpVerbName()
        {
            return "POST";
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return body;
        }

        /// <summary>
        /// Reports that the whole body is already preloaded, so the runtime never asks to read
        /// more.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }

        public override string GetKnownRequestHeader(int index)
        {
            // The form content type makes ASP.NET parse the body as fields. The length is counted
            // in bytes, so "a=b%26c" gives 7.
            if (index == HeaderContentType) return "application/x-www-form-urlencoded";
            if (index == HeaderContentLength) return body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }
    }
}
