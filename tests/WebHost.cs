using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace AspMap.Tests
{
    /// <summary>The answer to one request made through <see cref="WebHost"/>.</summary>
    [Serializable]
    public class WebResponse
    {
        public int Status;
        public string ContentType;
        public byte[] Body;
        public List<string> Cookies = new List<string>();

        public string Text
        {
            get { return Encoding.UTF8.GetString(Body); }
        }

        /// <summary>The value of the input whose name is given, or null.</summary>
        public string Input(string name)
        {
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
            Match m = Regex.Match(Text, "<[a-z]+[^>]*\\sid=\"" + Regex.Escape(id) + "\"[^>]*>");
            return m.Success ? HttpUtility.HtmlDecode(Attr(m.Value, attribute) ?? string.Empty) : null;
        }

        /// <summary>The text of the span with the given id.</summary>
        public string Span(string id)
        {
            Match m = Regex.Match(Text, "<span id=\"" + Regex.Escape(id) + "\">([^<]*)</span>");
            return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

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
            return (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", siteDir);
        }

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
            var map = new AspMap.Web.Map();
            map.ID = id;
            map.m_designMode = true;
            var text = new StringWriter();
            map.RenderControl(new System.Web.UI.HtmlTextWriter(text));
            return text.ToString();
        }

        public WebResponse Get(string page, string query, string cookie)
        {
            return Run(page, query, null, cookie);
        }

        public WebResponse Post(string page, IDictionary<string, string> form, string cookie)
        {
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
            var request = new Request(page, query ?? string.Empty, body, cookie);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne(TimeSpan.FromSeconds(60));
            request.Response.Body = request.Output.ToArray();
            return request.Response;
        }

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
                Response.Status = 200;
            }

            public override string GetHttpVerbName() { return m_body == null ? "GET" : "POST"; }
            public override byte[] GetPreloadedEntityBody() { return m_body; }
            public override int GetPreloadedEntityBodyLength() { return m_body == null ? 0 : m_body.Length; }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }

            public override string GetKnownRequestHeader(int index)
            {
                if (m_body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (m_body != null && index == HeaderContentLength) return m_body.Length.ToString();
                if (m_cookie != null && index == HeaderCookie) return m_cookie;
                return base.GetKnownRequestHeader(index);
            }

            public override void SendStatus(int statusCode, string statusDescription) { Response.Status = statusCode; }

            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentType) Response.ContentType = value;
                if (index == HeaderSetCookie) Response.Cookies.Add(value);
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) Response.ContentType = value;
                if (string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase)) Response.Cookies.Add(value);
            }

            public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
            public override void EndOfRequest() { Done.Set(); }
        }
    }
}
