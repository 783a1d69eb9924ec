using System.IO; using Xunit;
namespace AspMap.Tests {
public class ZZScratch : IClassFixture<WebSiteFixture> {
  WebSiteFixture s; public ZZScratch(WebSiteFixture site){s=site;}
  [Fact] public void Bare(){
    File.WriteAllText(Path.Combine(s.Dir,"Bare.aspx"), "<%@ Page Language=\"C#\" %><html><body><form id=\"f\" runat=\"server\"><asp:Label id=\"l\" runat=\"server\" Text=\"x\" EnableViewState=\"true\"/><%= new System.Web.UI.LosFormatter(true, \"map1\").GetType() %><% var sw=new System.IO.StringWriter(); new System.Web.UI.LosFormatter(true, \"map1\").Serialize(sw, \"abc\"); %></form></body></html>");
    var g = s.Host.Get("Bare.aspx", null, null);
    var f = g.HiddenFields();
    var p = s.Host.Post("Bare.aspx", f, null);
    Assert.True(p.Status==200, string.Join("|", f.Values) + "\n" + g.Text);
  }
}}
