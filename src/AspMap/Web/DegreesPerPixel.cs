/*
 * Groups three public double fields into one mutable value type, copied on assignment.
 */
namespace AspMap.Web
{
internal struct DegreesPerPixel
{
public double dpp;
public double left;
public double top;
}
}
