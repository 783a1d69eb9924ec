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

// The zoom bar's own plain images (ZoomBar with no ImagePath).
[assembly: WebResource("zbnorth.gif", "image/gif")]
[assembly: WebResource("zbsouth.gif", "image/gif")]
[assembly: WebResource("zbeast.gif", "image/gif")]
[assembly: WebResource("zbwest.gif", "image/gif")]
[assembly: WebResource("zbhome.gif", "image/gif")]
[assembly: WebResource("zbzoomin.gif", "image/gif")]
[assembly: WebResource("zbzoomout.gif", "image/gif")]
[assembly: WebResource("zblevel.gif", "image/gif")]
[assembly: WebResource("zbthumb.gif", "image/gif")]
[assembly: WebResource("pixel.gif", "image/gif")]
