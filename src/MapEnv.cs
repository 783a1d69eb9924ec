/*
 * Static helpers for the controls at design time and run time. They look up the project directory
 * and URL through designer services, detect design mode through LicenseManager, load embedded
 * scripts and register them on a page, and add MapImageHandler.axd entries to a project's
 * web.config. The web.config flow runs from RegisterImageHandler(site) to
 * RegisterImageHandler(path). There GetElement creates any missing sections and AddHandler appends
 * an entry only when none exists for that path, and then the file is saved. g_projectDir keeps its
 * empty default until SetProjectDir gets a non-null site.
 */
using System;
using System.IO;
using System.Web.UI;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;

/// <summary>
/// Summary description for MapEnv.
/// </summary>
class MapEnv {
	static private string g_projectDir = String.Empty;
	static internal int Version	{ get {return 46;} }

	static internal void SetProjectDir(System.ComponentModel.ISite site) {
		if (site != null)
			g_projectDir = Module1.GetProjectDirectory(site);
	}

	static internal string ProjectDir {
		get {
			return g_projectDir;
		}
	}

	/// <summary>
	/// Returns the folder part of the document URL's path; for example /site/pages/Default.aspx
	/// gives /site/pages and /Default.aspx gives an empty string. It also returns empty when no
	/// document service is found.
	/// </summary>
	static internal string GetProjectUrl(IServiceProvider serviceProvider) {
		if (serviceProvider != null) {
			System.Web.UI.Design.IWebFormsDocumentService documentService = serviceProvider.GetService(typeof(System.Web.UI.Design.IWebFormsDocumentService)) as System.Web.UI.Design.IWebFormsDocumentService;
			if (documentService != null) {
				Uri uri = new Uri(documentService.DocumentUrl);
				String path = uri.AbsolutePath;
				int idx = path.LastIndexOf("/");
				return path.Substring(0, idx);
			}
		}
		return String.Empty;
	}

	/// <summary>
	/// Same lookup as the overload above, reached through an ISite instead of a service provider.
	/// </summary>
	static internal string GetProjectUrl(ISite site) {
		if (site != null) {
			System.Web.UI.Design.IWebFormsDocumentService documentService = site.GetService(typeof(System.Web.UI.Design.IWebFormsDocumentService)) as System.Web.UI.Design.IWebFormsDocumentService;
			if (documentService != null) {
				Uri uri = new Uri(documentService.DocumentUrl);
				String path = uri.AbsolutePath;
				int idx = path.LastIndexOf("/");
				return path.Substring(0, idx);
			}
		}
		return String.Empty;
	}

	static internal bool DesignMode {
		get {
			return (LicenseManager.UsageMode == LicenseUsageMode.Designtime) ;
		}
	}

	static internal void Trace(string str) {
	}
	static internal void MsgBox(string message) {
	}

	/// <summary>
	/// Returns null when the named resource cannot be read; the reader is closed in finally whether
	/// or not reading succeeded.
	/// </summary>
	static internal string GetMapClientScript(String script) {
		StreamReader sr = null;
		string str = null;
		try {
			sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(script));
			str = sr.ReadToEnd();
		}
		catch (Exception) {
		}
		finally {
			if (sr != null)
				sr.Close();
		}
		return str;
	}

	/// <summary>
	/// A physical file at the page-relative path wins and is emitted as a script tag keyed by its
	/// name; otherwise the copy embedded as a web resource of objtype's assembly is included.
	/// </summary>
	static internal void RegisterClientScript(System.Web.UI.Page page, String scriptFileName, Type objtype) {
		if (File.Exists(page.MapPath(scriptFileName)))
			page.RegisterClientScriptBlock(scriptFileName, "<script type=\"text/javascript\" src=\"" + scriptFileName + "\"></script>");
		else
			page.ClientScript.RegisterClientScriptInclude(objtype, scriptFileName, page.ClientScript.GetWebResourceUrl(objtype, scriptFileName));
	}

	/// <summary>
	/// At design time, registers MapImageHandler.axd in the web.config of the site's project
	/// (system.web/httpHandlers and system.webServer/handlers), creating the file if needed.
	/// </summary>
	static internal void RegisterImageHandler(ISite site) {
		if (site == null)
			return;
		// Any failure in locating, loading or saving web.config is swallowed here.
		try {
			string dir = Module1.GetProjectDirectory(site);
			if (!String.IsNullOrEmpty(dir))
				RegisterImageHandler(Path.Combine(dir, "web.config"));
		}
		catch (Exception) {
		}
	}

	static internal void RegisterImageHandler(string webConfigPath) {
		const string path = "MapImageHandler.axd";
		const string type = "AspMap.Web.MapImageHandler, AspMap";
		XmlDocument doc = new XmlDocument();
		// Without an existing file, the document starts from a bare configuration root and is
		// saved as a new file.
		if (File.Exists(webConfigPath))
			doc.Load(webConfigPath);
		else
			doc.LoadXml("<?xml version=\"1.0\"?><configuration />");

		// The system.web/httpHandlers entry gets no name attribute, while the
		// system.webServer/handlers entry is named MapImageHandler.
		AddHandler(GetElement(doc.DocumentElement, "system.web", "httpHandlers"), null, path, type);
		AddHandler(GetElement(doc.DocumentElement, "system.webServer", "handlers"), "MapImageHandler", path, type);
		doc.Save(webConfigPath);
	}

	/// <summary>
	/// Appends &lt;add [name] verb="*" path type&gt; to handlers unless one for path is there.
	/// </summary>
	static void AddHandler(XmlElement handlers, string name, string path, string type) {
		// Duplicates are detected by path alone, so repeated calls add nothing, and an existing
		// entry with a different type is left as it is.
		if (handlers.SelectSingleNode("add[@path='" + path + "']") != null)
			return;
		XmlElement add = handlers.OwnerDocument.CreateElement("add");
		if (name != null)
			add.SetAttribute("name", name);
		add.SetAttribute("verb", "*");
		add.SetAttribute("path", path);
		add.SetAttribute("type", type);
		handlers.AppendChild(add);
	}

	/// <summary>
	/// Descends through each name in turn, creating the element when absent; for example, names
	/// system.web and httpHandlers under configuration yield configuration/system.web/httpHandlers.
	/// </summary>
	static XmlElement GetElement(XmlElement parent, params string[] names) {
		foreach (string name in names) {
			XmlElement child = parent[name];
			if (child == null)
				child = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
			parent = child;
		}
		return parent;
	}

	static internal String Format(String fmt, String s1, String s2, String s3, String s4, String s5) {
		// The five strings fill placeholders {0} to {4} in fmt.
		return String.Format(fmt, new Object[] {s1, s2, s3, s4, s5});
	}

	static internal String Format(String fmt, String s1, String s2, String s3, String s4) {
		// The four-string form passes an empty string for {4}.
		return Format(fmt, s1, s2, s3, s4, String.Empty);
	}

}
