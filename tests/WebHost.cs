/*
 * Runs Web Forms pages inside this test process. WebSiteFixture builds a temporary site folder
 * holding bin/ assemblies, the example shapefiles, a web.config and generated pages, then gets a
 * host in a new ASP.NET application domain through WebHost.Create. Tests call Get or Post on that
 * host. Each call builds a Request worker request, hands it to HttpRuntime, waits until
 * EndOfRequest signals, and returns the captured status, headers, cookies and body as a
 * WebResponse. WebResponse is serializable so it can cross back to the test domain, and its regex
 * helpers read inputs, hidden fields, attributes and span texts out of the returned HTML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace AspMap.Tests
{
    /// <summary>The answer to one request made through <see cref="WebHost"/>.</summary>
    [Serializable]
    public class WebResponse
    {
        /// <summary>
        /// Starts at 200 when the Request is built and changes only if the runtime calls
        /// SendStatus.
        /// </summary>
        public int Status;
        public string ContentType;
        public byte[] Body;
        /// <summary>
        /// Each Set-Cookie value in the order it was sent, kept whole, including any attributes
        /// after the first ';'.
        /// </summary>
        public List<string> Cookies = new List<string>();
        /// <summary>
        /// Name lookup ignores case; a header sent twice keeps only its last value here, while
        /// Cookies keeps every Set-Cookie.
        /// </summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Text
        {
            // Decodes the whole body again on every access, so each helper below that reads Text
            // pays for a full decode.
            get { return Encoding.UTF8.GetString(Body); }
        }

        /// <summary>The value of the input whose name is given, or null.</summary>
        public string Input(string name)
        {
            // Scans input tags in page order and returns the first whose name matches exactly. An
            // input without a value attribute gives an empty string, and no matching input gives
            // null.
            foreach (Match m in Regex.Matches(Text, "<input[^>]*>"))
            {
                if (Attr(m.Value, "name") == name)
                {
                    return HttpUtility.HtmlDecode(Attr(m.Value, "value") ?? string.Empty);
                }
            }
            return null;
        }

        /// <summary>The names and values of all hidden inputs, as a browser posts them back.</summary>
        public Dictionary<string, string> HiddenFields()
        {
            var fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Text, "<input[^>]*>"))
            {
                string name = Attr(m.Value, "name");
                // The type must be exactly lowercase "hidden". If two hidden inputs share a name,
                // the later one wins, which matches the single value per key the posted dictionary
                // can hold.
                if (Attr(m.Value, "type") == "hidden" && name != null)
                {
                    fields[name] = HttpUtility.HtmlDecode(Attr(m.Value, "value") ?? string.Empty);
                }
            }
            return fields;
        }

        /// <summary>An attribute of the element with the given id, or null.</summary>
        public string ElementAttr(string id, string attribute)
        {
            // Only lowercase tag names match, because the regex is case-sensitive, and the id must
            // be double-quoted and preceded by whitespace. The first such element in the page is
            // used. A missing element gives null, while a missing attribute on a found element
            // gives an empty string.
            Match m = Regex.Match(Text, "<[a-z]+[^>]*\\sid=\"" + Regex.Escape(id) + "\"[^>]*>");
            return m.Success ? HttpUtility.HtmlDecode(Attr(m.Value, attribute) ?? string.Empty) : null;
        }

        /// <summary>The text of the span with the given id.</summary>
        public string Span(string id)
        {
            // Matches only a span whose sole attribute is the id and whose content has no nested
            // tags. An asp:Label with extra attributes or child markup would not be found and
            // gives null.
            Match m = Regex.Match(Text, "<span id=\"" + Regex.Escape(id) + "\">([^<]*)</span>");
            return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        /// <summary>
        /// The attribute name goes into the pattern unescaped, so callers pass plain names. Only
        /// double-quoted values preceded by whitespace match, and the first occurrence in the tag
        /// wins; for example, name="x" matches in &lt;input name="x"&gt; but not in &lt;input
        /// name='x'&gt;.
        /// </summary>
        private static string Attr(string tag, string name)
        {
            Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    /// <summary>
    /// Runs a Web Forms site in an ASP.NET application domain of this process: pages compile and
    /// run as under a web server, with requests built here (GET, or POST of form fields).
    /// </summary>
    public class WebHost : MarshalByRefObject
    {
        /// <summary>Creates the host for a site folder whose bin/ holds this assembly.</summary>
        public static WebHost Create(string siteDir)
        {
            // The runtime makes a new application domain rooted at siteDir with virtual path "/"
            // and loads WebHost there from bin/. That is why the fixture copies this test assembly
            // into bin/. The caller gets a remoting proxy, because WebHost derives from
            // MarshalByRefObject.
            return (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", siteDir);
        }

        /// <summary>
        /// A null lease means the proxy never expires, so one host can serve every test of a long
        /// run without a remoting disconnect.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Renders a Map in design mode here, in the site's domain: System.Web used in the test
        /// domain makes Mono swap that domain's configuration system (App.config) for the web one.
        /// </summary>
        public string RenderInDesignMode(string id)
        {
            // Sets the design-mode field directly, so the control renders its design-time output
            // without a designer host.
            var map = new AspMap.Web.Map();
            map.ID = id;
            map.m_designMode = true;
            var text = new StringWriter();
            map.RenderControl(new System.Web.UI.HtmlTextWriter(text));
            return text.ToString();
        }

        public WebResponse Get(string page, string query, string cookie)
        {
            // A null body is what makes Request report the GET verb.
            return Run(page, query, null, cookie);
        }

        public WebResponse Post(string page, IDictionary<string, string> form, string cookie)
        {
            // Builds an application/x-www-form-urlencoded body in the dictionary's enumeration
            // order. For example, {"a": "1 2", "b": "x"} gives "a=1+2&b=x". UrlEncode leaves only
            // ASCII characters, so ASCII bytes lose nothing. An empty form still gives a non-null
            // empty body, so the request stays a POST.
            var body = new StringBuilder();
            foreach (var pair in form)
            {
                body.Append(body.Length == 0 ? "" : "&").Append(HttpUtility.UrlEncode(pair.Key))
                    .Append('=').Append(HttpUtility.UrlEncode(pair.Value));
            }
            return Run(page, string.Empty, Encoding.ASCII.GetBytes(body.ToString()), cookie);
        }

        private WebResponse Run(string page, string query, byte[] body, string cookie)
        {
            // A null query becomes empty, so GET and POST hand the worker request the same kind of
            // value.
            var request = new Request(page, query ?? string.Empty, body, cookie);
            // The request may finish on another thread after ProcessRequest returns, so the method
            // waits for EndOfRequest. The wait is bounded at 60 seconds, and on a timeout whatever
            // output has arrived by then is returned.
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne(TimeSpan.FromSeconds(60));
            // The body is copied from the captured stream only after the wait, so later writes
            // cannot change the returned array.
            request.Response.Body = request.Output.ToArray();
            return request.Response;
        }

        /// <summary>
        /// Supplies a preloaded form body and a cookie header, and records the response in memory
        /// rather than in the TextWriter.Null output that the base class receives.
        /// </summary>
        private class Request : SimpleWorkerRequest
        {
            private readonly byte[] m_body;
            private readonly string m_cookie;
            public readonly MemoryStream Output = new MemoryStream();
            public readonly WebResponse Response = new WebResponse();
            public readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);

            public Request(string page, string query, byte[] body, string cookie)
                : base(page, query, TextWriter.Null)
            {
                m_body = body;
                m_cookie = cookie;
                // Stays 200 unless the runtime reports another status.
                Response.Status = 200;
            }

            /// <summary>
            /// The verb follows from whether a body was given, which keeps Get and Post free of any
            /// separate verb argument.
            /// </summary>
            public override string GetHttpVerbName() { return m_body == null ? "GET" : "POST"; }
            public override byte[] GetPreloadedEntityBody() { return m_body; }
            public override int GetPreloadedEntityBodyLength() { return m_body == null ? 0 : m_body.Length; }
            /// <summary>
            /// The whole body is preloaded, so the runtime never tries to read more entity data
            /// from a connection that does not exist.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }

            /// <summary>
            /// Content-Type and Content-Length are answered only for posts, so the runtime parses
            /// the body as form fields. The cookie header carries a session cookie between
            /// requests, and every other header falls through to the base class.
            /// </summary>
            public override string GetKnownRequestHeader(int index)
            {
                if (m_body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (m_body != null && index == HeaderContentLength) return m_body.Length.ToString();
                if (m_cookie != null && index == HeaderCookie) return m_cookie;
                return base.GetKnownRequestHeader(index);
            }

            /// <summary>
            /// Only the code is kept; the status description is dropped.
            /// </summary>
            public override void SendStatus(int statusCode, string statusDescription) { Response.Status = statusCode; }

            public override void SendKnownResponseHeader(int index, string value)
            {
                // Known headers are turned into their names, so one method records every response
                // header.
                SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                // Content-Type and Set-Cookie get their own fields, and every header also lands in
                // Headers.
                if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) Response.ContentType = value;
                if (string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase)) Response.Cookies.Add(value);
                Response.Headers[name] = value;
            }

            /// <summary>
            /// Writes only the first length bytes, because the runtime's buffer may be larger than
            /// the data in it.
            /// </summary>
            public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
            /// <summary>
            /// Releases the wait in Run.
            /// </summary>
            public override void EndOfRequest() { Done.Set(); }
        }
    }

    /// <summary>
    /// A Web Forms site in a temporary folder (test pages, the example's shapefiles, the library
    /// in bin/), run in-process by <see cref="WebHost"/>.
    /// </summary>
    public class WebSiteFixture : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder per fixture, so fixtures never share files.
        /// </summary>
        public readonly string Dir;
        /// <summary>
        /// A proxy to the WebHost living in the site's application domain.
        /// </summary>
        public readonly WebHost Host;

        // The map is 400 x 300 pixels; the labels tell the state after the request ran.
        private const string PageTemplate = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""aspmap"" Namespace=""AspMap.Web"" Assembly=""AspMap"" %>
<%@ Import Namespace=""AspMap.Web"" %>
<script runat=""server"">
    void Page_Load(object sender, EventArgs e)
    {
        if (!map.IsSessionRestored)
        {
            foreach (string name in new string[] { ""districts"", ""roads"", ""towns"" })
                map.AddLayer(MapPath(""~/App_Data/"" + name + "".shp""));
        }
        {1}
        if (!IsPostBack)
        {
            map.ZoomFull();
            if (Request.QueryString[""tool""] != null)
                map.MapTool = (MapTool)Enum.Parse(typeof(MapTool), Request.QueryString[""tool""]);
        }
    }
    void map_InfoTool(object sender, InfoToolEventArgs e)
    {
        clicked.Text = R(e.Point.X) + "","" + R(e.Point.Y);
    }
    static string R(double v) { return v.ToString(""R"", System.Globalization.CultureInfo.InvariantCulture); }
    protected override void OnPreRenderComplete(EventArgs e)
    {
        base.OnPreRenderComplete(e);
        AspMap.Rectangle x = map.Extent;
        extent.Text = R(x.Left) + "","" + R(x.Top) + "","" + R(x.Right) + "","" + R(x.Bottom);
        tool.Text = map.MapTool.ToString();
        state.Text = map.IsSessionRestored + "","" + map.LayerCount;
        level.Text = map.ZoomLevel + "","" + R(map.MapScale);
    }
</script>
<html><body><form id=""form1"" runat=""server"">
<aspmap:Map id=""map"" runat=""server"" Width=""400px"" Height=""300px"" ClientScript=""NoScript""
    OnInfoTool=""map_InfoTool"" {0} />
<asp:Label id=""extent"" runat=""server"" /><asp:Label id=""tool"" runat=""server"" />
<asp:Label id=""clicked"" runat=""server"" /><asp:Label id=""state"" runat=""server"" />
<asp:Label id=""level"" runat=""server"" />
</form></body></html>";

        /// <summary>
        /// Session state is in-process so Session.aspx can keep its map between requests. The
        /// machineKey element fixes the keys the site uses to protect view state instead of leaving
        /// them to the runtime. The classic httpHandlers entry routes MapImageHandler.axd to the
        /// library's handler type.
        /// </summary>
        private const string WebConfig = @"<?xml version=""1.0""?>
<configuration>
  <system.web>
    <compilation debug=""true"" targetFramework=""4.5"" />
    <sessionState mode=""InProc"" />
    <machineKey validationKey=""9FCB316A2572851AB79A3BCCF6199B71C5E9D392A3467BF3DB019E3103DD0CDEDE37E25DC2C6960D3D079B6011C3B04ED03C81F63C60006F76FE1FB1E3C8FC16""
      decryptionKey=""80CB07064257F4512A06BAADC944027D993EB1E821763649"" validation=""SHA1"" decryption=""AES"" />
    <httpHandlers>
      <add verb=""*"" path=""MapImageHandler.axd"" type=""AspMap.Web.MapImageHandler, AspMap"" />
    </httpHandlers>
  </system.web>
</configuration>";

        public WebSiteFixture()
        {
            // bin/ and App_Data/ are made first, because File.Copy below needs the target folders
            // to exist.
            Dir = Path.Combine(Path.GetTempPath(), "aspmap-web-" + Guid.NewGuid().ToString("N"));
            string bin = Path.Combine(Dir, "bin");
            string data = Path.Combine(Dir, "App_Data");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(data);

            // the library, what it references from the test output, and this assembly (the host)
            string output = Path.GetDirectoryName(FileOf(typeof(WebSiteFixture).Assembly));
            // Walks breadth-first from the library's assembly. Each assembly whose file is in the
            // test output folder is copied into bin/ once, and its references that also sit in
            // that folder are queued. Framework assemblies, which are not in the output folder,
            // are skipped.
            var pending = new Queue<Assembly>(new[] { typeof(AspMap.Web.Map).Assembly });
            var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.Count > 0)
            {
                Assembly assembly = pending.Dequeue();
                string file = Path.Combine(output, Path.GetFileName(FileOf(assembly)));
                // The existence check comes first. copied.Add then returns false for a file seen
                // before, which stops reference cycles and avoids a second File.Copy, since that
                // copy would throw on an existing target.
                if (!File.Exists(file) || !copied.Add(file)) continue;
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
                foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                {
                    // Loading the reference into the test domain gives access to its own
                    // references for the next round of the walk.
                    if (File.Exists(Path.Combine(output, reference.Name + ".dll")))
                        pending.Enqueue(Assembly.Load(reference));
                }
            }
            // Copied under a fixed name so the new domain can resolve the WebHost type from bin/.
            File.Copy(FileOf(typeof(WebHost).Assembly), Path.Combine(bin, "AspMap.Tests.dll"));

            // The generated pages load ~/App_Data/districts, roads and towns .shp, so the
            // example's files, including their companion files, go into App_Data.
            foreach (string file in Directory.GetFiles(Path.Combine(RepositoryRoot(), "example", "App_Data")))
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)));

            File.WriteAllText(Path.Combine(Dir, "web.config"), WebConfig);
            // Map.aspx is the plain template. Session.aspx adds EnableSession. Levels.aspx adds
            // four zoom levels (2e6, 1e6, 5e5, 2.5e5) on every load, before the first-request
            // ZoomFull.
            File.WriteAllText(Path.Combine(Dir, "Map.aspx"), Page(string.Empty, string.Empty));
            File.WriteAllText(Path.Combine(Dir, "Session.aspx"), Page("EnableSession=\"true\"", string.Empty));
            File.WriteAllText(Path.Combine(Dir, "Levels.aspx"), Page(string.Empty,
                "foreach (double scale in new double[] { 2e6, 1e6, 5e5, 2.5e5 }) map.ZoomLevels.Add(scale);"));

            // Mono recompiles a page whose file looks newer than its first compilation, which
            // changes the page's view-state key between the first two requests: date them back.
            foreach (string file in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories))
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));

            // The host is created last, after every file is in place and dated back.
            Host = WebHost.Create(Dir);
        }

        public static void AssertOk(WebResponse page)
        {
            // The message includes the response text, so a server error page shows up in the
            // failure output.
            Assert.True(page.Status == 200, "HTTP " + page.Status + ": " + page.Text);
        }

        /// <summary>Adds a page to the site (once, dated back as the fixture's own pages).</summary>
        public void AddPage(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            // Returns early when the file exists, so the first text written for a name stays even
            // if a later call passes different text.
            if (File.Exists(path)) return;
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
        }

        private static string Page(string mapAttributes, string loadCode)
        {
            // Uses plain Replace rather than string.Format, because the template's C# code
            // contains braces that Format would reject.
            return PageTemplate.Replace("{0}", mapAttributes).Replace("{1}", loadCode);
        }

        private static string FileOf(Assembly assembly)
        {
            // The Uri turns the CodeBase file URI into a local path.
            return new Uri(assembly.CodeBase).LocalPath;   // not a shadow copy
        }

        /// <summary>The repository this file was compiled from (holding example/App_Data).</summary>
        public static string RepositoryRoot([System.Runtime.CompilerServices.CallerFilePath] string source = null)
        {
            // CallerFilePath gives the compile-time path of this source file (tests/WebHost.cs);
            // the two GetDirectoryName calls step up to tests/ and then to its parent. This only
            // works when the source tree is present at that path at run time.
            return Path.GetDirectoryName(Path.GetDirectoryName(source));
        }

        public void Dispose()
        {
            // Any deletion failure is ignored, for example files still in use by the site's
            // domain, and the folder then remains in the temp directory.
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
