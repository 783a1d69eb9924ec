/*
 * Transportation categories; All is the first member, so it is the enum's default value.
 */
namespace AspMap
{
  public enum TransportationMode { All, Car, Truck, Bus };

}
