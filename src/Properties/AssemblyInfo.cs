using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.UI;

[assembly: AssemblyTitle("AspMap")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("AspMap.Tests")]

// The client scripts the controls register through ClientScriptManager.GetWebResourceUrl.
[assembly: WebResource("aspmapclient.js", "text/javascript")]
[assembly: WebResource("aspmapapi.js", "text/javascript")]
[assembly: WebResource("aspmaptooltip.js", "text/javascript")]
[assembly: WebResource("aspmapol.js", "text/javascript")]
