/*
 * Manages map tiles laid out as a grid for a given scale. GetTileMatrix sizes the map to one tile,
 * applies the scale and divides the full extent by one tile's map distance to count rows and
 * columns. SaveTile renders a tile through GetTile and writes it to disk. GetPreGeneratedTileUrl
 * chooses between the cached URL, the static URL or none, based on TileCacheMode and which files
 * exist. All instances share a static Hashtable, locked on its SyncRoot, and a non-repeating timer
 * that calls OnTileRemoval after ten minutes by default.
 */
using System;
using AspMap;
using AspMap.Web;
using System.Web;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.IO;
using System.Timers;


namespace AspMap.Web {
	/// <summary>
	/// <para>The TileLayer object is used to create and use pregenerated tiles.</para>
	/// </summary>
	public partial class TileLayer {

		/// <summary>
		/// Shared by every instance and keyed by id strings; touch it only while holding Monitor on
		/// SyncRoot, as ClearAll and Exists do.
		/// </summary>
		internal static System.Collections.Hashtable	List;
		internal static System.Timers.Timer				Timer;
		internal static String							CallingAssembly = null;

		static TileLayer() {
			List = new System.Collections.Hashtable();

			Timer	= new System.Timers.Timer();
			Timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTileRemoval);
			// With AutoReset false the timer fires once per Start; any later run depends on it
			// being started again.
			Timer.AutoReset	= false;
			// 10 * 60 * 1000 = 600000 ms, which is ten minutes.
			Timer.Interval	= 10 * 60 * 1000;
			Timer.Start();
		}


		public void Initialize() {
		}


		AspMap.Map m_map;
		int m_clientTimeout;
		bool m_enableClientCache;
		TileCacheMode m_tileCacheMode;
		int m_maxTileCacheSize;
		String m_cacheDirectory;
		String m_realCacheDirectory;
		Size m_tileSize;
		Color m_backColor;
		int m_offscr;
		Layer m_intersectLayer;

		/// <summary>
		/// Gets or sets the amount of time (in minutes) that the client browser caches a tile image before requesting newer images.
		/// </summary>
		public int ClientTimeout {
			get {
				return m_clientTimeout;
			}
			set {
				m_clientTimeout = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the client caches the tiles.
		/// </summary>
		public bool EnableClientCache {
			get {
				return m_enableClientCache;
			}
			set {
				m_enableClientCache = value;
			}
		}
		
		/// <summary>
		/// Gets or sets a value indicating whether the tiles are cached on the server (TileCacheMode enum). 
		/// </summary>
		public TileCacheMode TileCacheMode {
			get {
				return m_tileCacheMode;
			}
			set {
				m_tileCacheMode = value;
			}
		}
		/// <summary>
		/// The maximum size of the dynamic cache.
		/// </summary>
		public int MaxDynamicCacheSize {
			get {
				return m_maxTileCacheSize;
			}
			set {
				m_maxTileCacheSize = value;
			}
		}
		/// <summary>
		/// The path of tile cache directory.
		/// </summary>
		public String TileCacheDirectory {
			get {
				return m_cacheDirectory;
			}
		}
		/// <summary>
		/// Gets or sets the width and height of the individual tiles.
		/// </summary>
		public Size TileSize {
			get {
				return m_tileSize;
			}
			set {
				// A size below 256 in either dimension is ignored and the old size kept; for
				// example 512x200 leaves TileSize unchanged.
				if (value.Width >= 256 && value.Height >= 256)
					m_tileSize = value;
			}
		}
		public void GenerateTiles(Double scale, Layer layer, String cacheDirectory) {
			// The layer stays stored after this call; only Init sets it back to null here.
			m_intersectLayer = layer;
			GenerateTiles(scale, cacheDirectory);
		}

		public static void SetCacheCleaningInterval(int minutes) {
			// Minutes are converted to milliseconds; for example 5 becomes 300000.
			Timer.Interval	= minutes * 60 * 1000;
		}

		public static void ClearAll() {
			System.Threading.Monitor.Enter(TileLayer.List.SyncRoot);
			TileLayer.List.Clear();
			System.Threading.Monitor.Exit(TileLayer.List.SyncRoot);
		}

		internal static bool Exists(String id) {
			System.Threading.Monitor.Enter(TileLayer.List.SyncRoot);
			bool bRetVal = TileLayer.List.ContainsKey(id);
			System.Threading.Monitor.Exit(TileLayer.List.SyncRoot);
			return bRetVal;
		}

		/// <summary>
		/// This changes the shared map's size, extent and scale as a side effect. Example: a full
		/// extent 10000 units wide with a tile covering 3000 units gives Ceiling(3.33) = 4 columns.
		/// </summary>
		internal Size GetTileMatrix(Double scale) {
			m_map.Width = m_tileSize.Width;
			m_map.Height = m_tileSize.Height;
			m_map.ZoomFull();
			m_map.MapScale = scale;
			Rectangle r = m_map.FullExtent;
			Double mapWidth = m_map.ToMapDistance(m_tileSize.Width);
			Double mapHeight = m_map.ToMapDistance(m_tileSize.Height);
			Size tileMatrix = new Size();
			tileMatrix.Width = (int) Math.Ceiling(r.Width / mapWidth);
			tileMatrix.Height = (int) Math.Ceiling(r.Height / mapHeight);
			return tileMatrix;
		}

		internal string GetTileExt() {
			string ext;
			ImageFormat ifmt = m_map.ImageFormat;
			// Gif is the default for any format other than Png, Jpeg or Bmp.
			ext = "gif";
			if (ifmt == AspMap.ImageFormat.Png)
				ext = "png";
			else if (ifmt == AspMap.ImageFormat.Jpeg)
				ext = "jpeg";
			else {
				if (ifmt == AspMap.ImageFormat.Bmp)
					ext = "bmp";
			}
			return ext;
		}

		/// <summary>
		/// Returns null only when GetTile yields nothing; otherwise the rendered bytes are returned
		/// even if creating the folder or writing the file throws, because those errors are
		/// swallowed.
		/// </summary>
		internal byte[] SaveTile(String file, Double scale, long x, long y) {
			byte[] b = GetTile(scale, x, y);
			if (b == null)
				return null;
			try {
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllBytes(file, b);
			}
			catch (Exception ) {
			}
			return b;
		}

		internal String GetRealCacheDirectory() {
			return m_realCacheDirectory;
		}

		/// <summary>
		/// NoCache gives null. If the scale's directory is not static and no file exists at
		/// GetTilePath, an existing static file gives its static URL, otherwise null; every other
		/// case gives GetTileUrl.
		/// </summary>
		internal String GetPreGeneratedTileUrl(Double scale, long x, long y) {
			if (this.m_tileCacheMode == TileCacheMode.NoCache)
				return null;
			if (!IsStaticTileDir(scale) && !File.Exists(GetTilePath(scale, x, y))) {
				if (File.Exists(GetStaticTilePath(scale, x, y)))
					return GetStaticTileUrl(scale, x, y);
				return null;
			}
			return GetTileUrl(scale, x, y);
		}

		private void Init() {
			// 60 * 24 * 7 = 10080 minutes, one week.
			this.m_clientTimeout = 60 * 24 * 7;
			this.m_enableClientCache = false;
			this.m_tileCacheMode = TileCacheMode.NoCache;
			this.m_maxTileCacheSize = 0;
			this.m_cacheDirectory = String.Empty;
			this.m_realCacheDirectory = String.Empty;
			this.m_tileSize = new Size(512, 512);
			this.m_backColor = Color.Empty;
			this.m_offscr = -1;
			this.m_intersectLayer = null;
		}
		/// <summary>
		/// Emptiness is checked on the configured path, but existence on the resolved directory.
		/// </summary>
		internal bool IsTileCacheDirectoryValid() {
			if (String.IsNullOrEmpty(m_cacheDirectory))
				return false;
			return Directory.Exists(this.m_realCacheDirectory);
		}

		/// <summary>
		/// True means the tile can be skipped: the tile extent, moved into the layer's coordinates
		/// when both systems are set, misses the layer extent or hits no shape. With no intersect
		/// layer set it returns false.
		/// </summary>
		private bool IsDiscardTile(Rectangle ext) {
			Layer lyr = m_intersectLayer;
			if (lyr == null || ext == null)
				return false;
			CoordSystem lyrCS = lyr.CoordinateSystem;
			CoordSystem mapCS = CoordinateSystem;
			Rectangle lyrExt = this.m_intersectLayer.Extent;			
			if (mapCS != null && lyrCS != null)
				ext = lyrCS.TransformRectangle(mapCS, ext);
			if (!lyrExt.Intersects(ext))
				return true;
			Recordset rs = this.m_intersectLayer.SearchShape(ext, SearchMethod.Intersect);
			return rs.EOF;
		}

		internal int OffscreenTiles {
			get {
				return m_offscr;
			}
		}

		/// <summary>
		/// Wraps an existing native object, whereas the private constructor creates its own through
		/// CreateIntObj.
		/// </summary>
		unsafe internal TileLayer(ICTileLayer* pIntObj) {
			m_pIntObj = pIntObj;
			Init();
		}

		unsafe TileLayer() {
			this.CreateIntObj();
			Init();
		}

		/// <summary>
		/// SuppressFinalize comes first so the finalizer does not call Dispose again after this
		/// explicit release.
		/// </summary>
		private void ReleaseNow() {
			GC.SuppressFinalize(this);
			Dispose(false);
		}

		/// <summary>
		/// epilog
		/// </summary>
		~TileLayer() {
			Dispose(false);
		}

		unsafe internal ICTileLayer* m_pIntObj;

	}
}
