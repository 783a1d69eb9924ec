/*
 * Handler signature for end-of-edit events; the arguments expose the resulting Shape.
 */
namespace AspMap.Web
{
  public delegate void EndEditEventHandler(object sender, EndEditEventArgs e);
}
