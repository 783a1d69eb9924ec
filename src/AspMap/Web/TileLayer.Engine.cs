using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;

namespace AspMap.Web {
	/// <summary>
	/// The tile engine: each TileLayer draws its tiles from its own AspMap.Map. Tiles are cached
	/// under TileCacheDirectory as &lt;id&gt;/&lt;scale&gt;/&lt;x&gt;_&lt;y&gt;.&lt;ext&gt; (dynamic, written when
	/// requested and trimmed to MaxDynamicCacheSize) and &lt;id&gt;/static/&lt;scale&gt;/... (written by
	/// GenerateTiles, never trimmed).
	/// </summary>
	public partial class TileLayer {

		internal string ID;

		/// <summary>
		/// Creates a tile layer under <paramref name="id"/>, shared by the application (it replaces
		/// a layer of the same id). Add the layers to draw to its <see cref="Map"/>, then add the
		/// tile layer to a web map with Map.AddLayer(TileLayer.Find(id)).
		/// </summary>
		/// <param name="id">The layer id, also the name of its folder in the cache.</param>
		/// <param name="tileCacheDirectory">An application-relative virtual path ("~/tiles") or a
		/// physical directory; null or empty for no cache.</param>
		public static TileLayer Create(String id, String tileCacheDirectory) {
			if (String.IsNullOrEmpty(id))
				throw new ArgumentException("The tile layer needs an id.", "id");
			TileLayer layer = new TileLayer();
			layer.ID = id;
			layer.m_cacheDirectory = tileCacheDirectory ?? String.Empty;
			layer.m_realCacheDirectory = MapDirectory(layer.m_cacheDirectory);
			lock (List.SyncRoot)
				List[id] = layer;
			return layer;
		}

		/// <summary>
		/// The map the tiles are drawn from.
		/// </summary>
		public AspMap.Map Map {
			get { return m_map; }
		}

		/// <summary>
		/// The tile layer created under <paramref name="id"/>, or null.
		/// </summary>
		public static TileLayer Find(String id) {
			if (id == null)
				return null;
			lock (List.SyncRoot)
				return List[id] as TileLayer;
		}

		unsafe private void CreateIntObj() {
			m_pIntObj = null;
			m_map = new AspMap.Map();
		}

		private void Dispose(bool disposing) {
			AspMap.Map map = m_map;
			m_map = null;
			if (disposing && map != null)
				map.Dispose();
			unsafe { m_pIntObj = null; }
		}

		/// <summary>
		/// Takes the web map's parameters so that a tile at a scale covers what the web map shows
		/// at that scale.
		/// </summary>
		internal void SetMapParams(CoordSystem coordSys, int pixelPerInch, MeasureUnit mapUnit, bool useMapCenterForScale, Color backColor) {
			lock (this) {
				m_map.CoordinateSystem = coordSys;
				m_map.PixelPerInch = pixelPerInch;
				m_map.MapUnit = mapUnit;
				m_map.UseMapCenterInScaleCalculation(useMapCenterForScale);
				m_backColor = backColor;
			}
		}

		/// <summary>
		/// The full extent of the layer's map; tile (0, 0) starts at its top left corner.
		/// </summary>
		public Rectangle FullExtent {
			get { return m_map.FullExtent; }
		}

		public CoordSystem CoordinateSystem {
			get { return m_map.CoordinateSystem; }
		}

		/// <summary>
		/// The extent of tile (x, y) at a scale; leaves m_map sized to one tile at that scale.
		/// </summary>
		private Rectangle GetTileExtent(Double scale, long x, long y) {
			GetTileMatrix(scale);
			Rectangle r = m_map.FullExtent;
			Double w = m_map.ToMapDistance(m_tileSize.Width);
			Double h = m_map.ToMapDistance(m_tileSize.Height);
			return new Rectangle(r.Left + x * w, r.Top - y * h, r.Left + (x + 1) * w, r.Top - (y + 1) * h);
		}

		/// <summary>
		/// Draws tile (x, y) at a scale: TileSize pixels of the layer's map, in its ImageFormat.
		/// </summary>
		internal byte[] GetTile(Double scale, long x, long y) {
			lock (this) {
				m_map.Extent = GetTileExtent(scale, x, y);
				if (m_backColor != Color.Empty)
					m_map.BackColor = m_backColor;
				return m_map.Image as byte[];
			}
		}

		internal String GetTilePath(Double scale, long x, long y) {
			if (IsStaticTileDir(scale))
				return GetStaticTilePath(scale, x, y);
			return TilePath(m_realCacheDirectory, false, scale, x, y);
		}

		internal String GetStaticTilePath(Double scale, long x, long y) {
			return TilePath(m_realCacheDirectory, true, scale, x, y);
		}

		/// <summary>
		/// The URL of the cached tile file of GetTilePath, or null when there is no such file
		/// (a tile GenerateTiles discarded).
		/// </summary>
		internal String GetTileUrl(Double scale, long x, long y) {
			String path = GetTilePath(scale, x, y);
			if (path == null || !File.Exists(path))
				return null;
			return TileUrl(IsStaticTileDir(scale), scale, x, y);
		}

		internal String GetStaticTileUrl(Double scale, long x, long y) {
			return TileUrl(true, scale, x, y);
		}

		/// <summary>
		/// True when GenerateTiles has written the static tiles of this scale.
		/// </summary>
		internal bool IsStaticTileDir(Double scale) {
			if (!IsTileCacheDirectoryValid())
				return false;
			return Directory.Exists(ScaleDirectory(m_realCacheDirectory, true, scale));
		}

		/// <summary>
		/// Writes every tile of a scale that is not discarded (see IsDiscardTile) into the static
		/// cache under <paramref name="cacheDirectory"/> (a virtual path or a physical directory).
		/// </summary>
		public void GenerateTiles(Double scale, String cacheDirectory) {
			String root = MapDirectory(cacheDirectory);
			if (String.IsNullOrEmpty(root))
				throw new ArgumentException("No cache directory.", "cacheDirectory");
			try {
				lock (this) {
					Directory.CreateDirectory(ScaleDirectory(root, true, scale));
					Size matrix = GetTileMatrix(scale);
					for (long x = 0; x < matrix.Width; x++) {
						for (long y = 0; y < matrix.Height; y++) {
							if (IsDiscardTile(GetTileExtent(scale, x, y)))
								continue;
							byte[] b = GetTile(scale, x, y);
							if (b != null)
								File.WriteAllBytes(TilePath(root, true, scale, x, y), b);
						}
					}
				}
			}
			finally {
				m_intersectLayer = null;
			}
		}

		/// <summary>
		/// The timer's handler: deletes the oldest dynamic tiles of each layer until its dynamic
		/// cache holds at most MaxDynamicCacheSize megabytes (0 = no limit), then restarts the timer.
		/// </summary>
		internal static void OnTileRemoval(object sender, System.Timers.ElapsedEventArgs e) {
			TileLayer[] layers;
			lock (List.SyncRoot) {
				layers = new TileLayer[List.Count];
				List.Values.CopyTo(layers, 0);
			}
			foreach (TileLayer layer in layers) {
				try {
					layer.TrimDynamicCache();
				}
				catch (Exception) {
				}
			}
			Timer.Start();
		}

		private void TrimDynamicCache() {
			if (m_tileCacheMode == TileCacheMode.NoCache || m_maxTileCacheSize <= 0 || !IsTileCacheDirectoryValid())
				return;
			String root = Path.Combine(m_realCacheDirectory, ID);
			if (!Directory.Exists(root))
				return;
			List<FileInfo> files = new List<FileInfo>();
			long total = 0;
			foreach (DirectoryInfo dir in new DirectoryInfo(root).GetDirectories()) {
				if (dir.Name == "static")
					continue;
				foreach (FileInfo f in dir.GetFiles()) {
					files.Add(f);
					total += f.Length;
				}
			}
			long max = (long)m_maxTileCacheSize * 1024 * 1024;
			files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
			for (int i = 0; i < files.Count && total > max; i++) {
				files[i].Delete();
				total -= files[i].Length;
			}
		}

		/// <summary>
		/// Answers MapImageHandler.axd?tile=id&amp;x=&amp;y=&amp;s= with the tile image. Unless the
		/// cache mode is NoCache a cached file is answered, or the tile drawn and saved.
		/// </summary>
		internal static void ServeTile(HttpContext context) {
			HttpRequest req = context.Request;
			HttpResponse resp = context.Response;
			TileLayer layer = Find(req.QueryString["tile"]);
			Double s;
			long x, y;
			NumberStyles ns = NumberStyles.Float;
			CultureInfo ci = CultureInfo.InvariantCulture;
			byte[] b = null;
			if (layer != null && layer.m_map != null
				&& Double.TryParse(req.QueryString["s"], ns, ci, out s) && s > 0
				&& long.TryParse(req.QueryString["x"], NumberStyles.Integer, ci, out x)
				&& long.TryParse(req.QueryString["y"], NumberStyles.Integer, ci, out y)) {
				String file = null;
				if (layer.m_tileCacheMode != TileCacheMode.NoCache && layer.IsTileCacheDirectoryValid())
					file = layer.GetTilePath(s, x, y);
				if (file != null && File.Exists(file))
					b = File.ReadAllBytes(file);
				else if (file != null && !layer.IsStaticTileDir(s))
					b = layer.SaveTile(file, s, x, y);
				else
					b = layer.GetTile(s, x, y);
			}
			if (b == null) {
				resp.StatusCode = 404;
				return;
			}
			resp.ContentType = "image/" + layer.GetTileExt();
			if (layer.m_enableClientCache) {
				resp.Cache.SetCacheability(HttpCacheability.Public);
				resp.Cache.SetExpires(DateTime.Now.AddMinutes(layer.m_clientTimeout));
				resp.Cache.SetMaxAge(TimeSpan.FromMinutes(layer.m_clientTimeout));
			}
			else
				resp.Cache.SetCacheability(HttpCacheability.NoCache);
			resp.BinaryWrite(b);
		}

		/// <summary>
		/// A virtual path ("~/tiles", "tiles") maps to the application's folder; a rooted path,
		/// or any path outside a web application, is a physical directory.
		/// </summary>
		private static String MapDirectory(String dir) {
			if (String.IsNullOrEmpty(dir))
				return String.Empty;
			if (HostingEnvironment.IsHosted && (dir.StartsWith("~") || !Path.IsPathRooted(dir)))
				return HostingEnvironment.MapPath(dir.StartsWith("~") ? dir : "~/" + dir);
			return Path.GetFullPath(dir.StartsWith("~") ? dir.TrimStart('~', '/') : dir);
		}

		private static String ScaleName(Double scale) {
			return scale.ToString("0.####", CultureInfo.InvariantCulture);
		}

		private String ScaleDirectory(String root, bool isStatic, Double scale) {
			String dir = Path.Combine(root, ID);
			if (isStatic)
				dir = Path.Combine(dir, "static");
			return Path.Combine(dir, ScaleName(scale));
		}

		private String TilePath(String root, bool isStatic, Double scale, long x, long y) {
			if (String.IsNullOrEmpty(root))
				return null;
			return Path.Combine(ScaleDirectory(root, isStatic, scale), x + "_" + y + "." + GetTileExt());
		}

		private String TileUrl(bool isStatic, Double scale, long x, long y) {
			if (!IsTileCacheDirectoryValid())
				return null;
			String dir = m_cacheDirectory;
			if (dir.StartsWith("~") && HostingEnvironment.IsHosted)
				dir = VirtualPathUtility.ToAbsolute(dir);
			return dir.TrimEnd('/') + "/" + HttpUtility.UrlPathEncode(ID) + (isStatic ? "/static/" : "/")
				+ ScaleName(scale) + "/" + x + "_" + y + "." + GetTileExt();
		}
	}
}
