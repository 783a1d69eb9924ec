/*
 * A Shape subtype that adds only disposal, passing the disposing flag through unchanged to
 * Shape.Dispose(bool).
 */
using System;
using System.Security;

namespace AspMap
{
    /// <summary>
    /// Ellipse shape type.
    /// </summary>
    public class Ellipse : Shape, IDisposable
    {
    
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
            }
            else
            {
                base.Dispose(false);
            }
        }
        /// <summary>
        /// Sealed, so derived types change cleanup only through Dispose(bool); finalization is
        /// suppressed once that call has run.
        /// </summary>
        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
