namespace AspMap.Web
{
    internal partial class MapPoolItem
    {
        /// <summary>
        /// Closes the item's wait handle. The map belongs to the caller who built the pool and is
        /// not disposed here.
        /// </summary>
        private void ReleaseResources()
        {
            if (freeEvent != null)
            {
                freeEvent.Close();
                freeEvent = null;
            }
            map = null;
        }
    }
}
