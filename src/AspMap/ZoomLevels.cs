using System;

namespace AspMap
{
    public partial class ZoomLevels
    {
        /// <summary>
        /// Levels run from the largest scale to the smallest: a new scale must be positive and
        /// smaller than the last level's.
        /// </summary>
        internal void CheckScale(double scale)
        {
            if (scale <= 0 || double.IsNaN(scale))
                throw new ArgumentOutOfRangeException("scale", "The scale must be positive.");
            if (Count > 0 && scale >= this[Count - 1].Scale)
                throw new ArgumentOutOfRangeException("scale", "Zoom levels must be added from the largest scale to the smallest.");
        }
    }
}
