/*
 * Zoom bar looks; Raised is 1, so Flat is 2 and 0 has no name.
 */
namespace AspMap.Web
{
  public enum ZoomBarStyle { Raised = 1, Flat }
}
