using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections;

namespace AspMap.Web
{
    /// <summary>
    /// Internal class for saving each map and its corresponding signal Event
    /// </summary>
    internal partial class MapPoolItem : IDisposable
    {
        public AutoResetEvent freeEvent;
        public Map map;

        public MapPoolItem()
        {
            // The event starts signalled, so each map is available as soon as the pool is built.
            freeEvent = new AutoResetEvent(true);
        }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool TryFree(Map map)
        {
            // Maps are matched by reference, so only the exact instance handed out frees its slot.
            if (object.ReferenceEquals(this.map, map))
            {
                this.freeEvent.Set();
                return true;
            }
            
            return false;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool dispose)
        {
            if (dispose)
            {
                this.ReleaseResources();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// Internal class for maintaining pool of map shared by each thread.
    /// </summary>
    internal class MapPool : IDisposable
    {
        /// <summary>
        /// A set of items for storing maps
        /// </summary>
        private MapPoolItem[] items;
        /// <summary>
        /// A set of auto-reset event signal handles
        /// </summary>
        private WaitHandle[] handles;

        public MapPool(ArrayList maps)
        {
            this.items = null;
            this.handles = null;

            // First create signal array, then map array
            this.handles = new WaitHandle[maps.Count];
            this.items = new MapPoolItem[maps.Count];
            for (int i = 0; i < maps.Count; ++i)
            {
                this.items[i] = new MapPoolItem();
                this.items[i].map = (Map)maps[i];
                this.handles[i] = this.items[i].freeEvent;
            }
        }

        /// <summary>
        /// Wait for a free map for a period of time
        /// </summary>
        /// <returns>A free map or null indicates time-out</returns>
        public Map WaitForMap(int secondsTimeout)
        {
            int event_index;

            if (this.handles == null)
            {
                return null;
            }

            // The timeout is given in seconds and multiplied into milliseconds, so values above
            // about 2,147,483 seconds overflow. WaitAny accepts at most 64 handles, which limits
            // the pool size. Because the event auto-resets, the winning thread takes the map
            // exclusively.
            event_index = WaitHandle.WaitAny(this.handles, secondsTimeout * 1000, true);

            if (event_index == WaitHandle.WaitTimeout)
            {
                return null;
            }
            else
            {
                // The map is handed out without any other locking; it must come back through
                // ReturnMap or its slot stays blocked.
                return this.items[event_index].map;
            }
        }

        /// <summary>
        /// Return a map to the pool.
        /// </summary>
        /// <param name="map">A map to return</param>
        public void ReturnMap(Map map)
        {
            if (this.handles != null)
            {
                // A map that does not belong to the pool matches no item and is ignored.
                foreach (MapPoolItem item in this.items)
                {
                    if (item.TryFree(map))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Cleanup code
        /// </summary>
        private void _Dispose()
        {
            if (this.handles != null)
            {
                // Clearing the handles first makes WaitForMap and ReturnMap return early once
                // disposal has begun.
                this.handles = null;

                for (int i = 0; i < this.items.Length; ++i)
                {
                    MapPoolItem item = this.items[i];
                    if (item != null)
                    {
                        item.Dispose();
                    }

                    this.items[i] = null;
                }

                this.items = null;
            }
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        private void _Finalize()
        {
            this.Dispose();
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                _Dispose();
            }
            else
            {
                // This path calls the public Dispose, which calls Dispose(true) again and so runs
                // the same cleanup.
                _Finalize();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
