/*
 * Bing map styles; GetMapType sends the ordinal, from Road 0 to Hybrid 3.
 */
namespace AspMap.Web.Extensions
{
  public enum BingMapsType { Road, Aerial, Auto, Hybrid }
}
