using System;
using System.Windows.Forms;
using System.Drawing.Design;
namespace AspMap {
	/// <summary>
	/// The ZoomLevel object.
	/// </summary>
	public class ZoomLevel {
		private Double	m_scale;
		private String	m_name;

		/// <summary>
		/// The construtor of the class..
		/// </summary>
		/// <param name="scale">The desired map scale.</param>
		/// <param name="name">The ZoomLevel name.</param>
		public ZoomLevel(Double scale, String name) {
			// A non-positive scale leaves the scale at 0, and a null name leaves the name null.
			if (scale > 0)
				this.m_scale = scale;
			if (name != null)
				this.m_name = name;
		}
		/// <summary>
		/// The name defaults to an empty string.
		/// </summary>
		public ZoomLevel(Double scale) {
			if (scale > 0)
				this.m_scale = scale;
			this.m_name = String.Empty;
		}
		public ZoomLevel() {
			this.m_scale = 0;
			this.m_name = String.Empty;
		}
		/// <summary>
		/// The desired map scale.
		/// </summary>
		public Double Scale {
			get {
				return this.m_scale;
			}
			set {
				// Non-positive values are ignored, keeping the previous scale.
				if (value > 0)
					this.m_scale = value;
			}
		}
		/// <summary>
		/// The ZoomLevel name.
		/// </summary>
		public String Name {
			get {
				return this.m_name;
			}
			set {
				if (value != null)
					this.m_name = value;
			}
		}
		/// <summary>
		/// Returns string value representing name of the object
		/// </summary>
		/// <returns>String</returns>
		public override string ToString() {
			return "ZoomLevel";
		}
	}
	/// <summary>
	/// The ZoomLevels object.
	/// </summary>
	public partial class ZoomLevels: System.Collections.CollectionBase {
		/// <summary>
		/// Adds a ZoomLevel at the end of the ZoomLevels.
		/// </summary>
		/// <param name="scale">The desired map scale.</param>
		/// <param name="name">The ZoomLevel name.</param>
		public void Add(Double scale, String name) { 
			this.CheckScale(scale);
			List.Add(new ZoomLevel(scale, name)); 
			if (this.onchange!= null) 
				raise_onchange();
		}
		public void Add(Double scale) { 
			Add(scale, string.Empty); 
		}
		/// <summary>
		/// Adds a ZoomLevel at the end of the ZoomLevels.
		/// </summary>
		/// <param name="zoomLevel">(ZoomLevel) the ZoomLevel object to add to the list.</param>
		public void Add(ZoomLevel zoomLevel) { 
			if (zoomLevel != null) {
				this.CheckScale(zoomLevel.Scale);
				List.Add(zoomLevel); 
				if (this.onchange!= null) 
					raise_onchange();
			}
		}
		/// <summary>
		/// Returns or sets the ZoomLevel specified by its <paramref name="index"/>.
		/// </summary>
		/// <value><see cref="ZoomLevel"/></value>
		[System.Runtime.CompilerServices.IndexerName("Level")]
		public ZoomLevel this[int index] {
			get {
				return ((ZoomLevel)(List[index]));
			}
			set {
				// Replacing an entry here skips CheckScale and does not raise onchange.
				List[index] = value;
			}
		}

		/// <summary>
		/// Expects levels ordered from largest scale to smallest. Returns -1 when the list is empty
		/// and 0 for a non-positive scale. Otherwise it picks the level whose midpoint band holds
		/// the scale. With 1000, 500 and 250, a scale of 800 is above the 750 midpoint and gives 0,
		/// while 700 gives 1.
		/// </summary>
		internal int GetNearestLevel(Double scale) {
			if (this.Count <= 0)
				return -1;

			if (scale <= 0)
				return 0;

			if (this.Count == 1)
				return 0;

			Double curscale, nxtScale;
			if (scale >= (curscale = this[0].Scale))
				return 0;

			if (scale <= (nxtScale = this[Count-1].Scale))
				return (Count-1);

			Double tmp;
			int idx;
			for (idx=0; idx<Count-1; idx++) {
				curscale = this[idx].Scale;
				if (curscale == scale)
					return idx;
				nxtScale = this[idx+1].Scale;
				tmp = System.Math.Abs(curscale - nxtScale) * 0.5;
				if (scale > (curscale- tmp))
					return idx;
			}
			return Count-1;
		}

		/// <summary>
		/// Occurs when zoom levels changes.
		/// </summary>
		public event ZoomLevelsChanged onchange;

		protected void raise_onchange() {
			// Copied to a local so a handler removed between the check and the call cannot leave a
			// null reference.
			ZoomLevelsChanged handler = this.onchange;
			if (handler != null)
				handler();
		}
	}
}
