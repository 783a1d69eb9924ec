using System.Security;

namespace AspMap
{
    /// <summary>
    /// Ellipse shape type.
    /// </summary>
    public class Ellipse : Shape
    {
    }
}
