using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Security.Permissions;
namespace AspMap
{
	/// <summary>
	/// The ScaleBar.
	/// </summary>
	[System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
	public class ScaleBar
	{
		private Symbol m_symbol;
		private Font m_font;
		private bool m_isVisible;
		private UnitSystem m_units;
		private ScaleBarPosition m_position;
		private int m_maxWidth;
		private string  milesString;
		private string  kilometersString;
		private string  feetString;
		private string  metersString;

		/// <summary>
		/// Defaults: hidden, imperial units, bottom-right, MaxWidth 0, white symbol fill at size 1,
		/// font size 12, and unit labels "mi", "km", "ft" and "m".
		/// </summary>
		public ScaleBar()
		{
			m_symbol = new Symbol();
			m_symbol.Size = 1;
			m_symbol.FillColor = System.Drawing.Color.White;
			m_font = new Font();
			m_font.Size = 12;
			m_isVisible = false;
			m_units = UnitSystem.Imperial;
			m_position = ScaleBarPosition.BottomRight;
			m_maxWidth = 0;
			this.milesString = "mi";
			this.kilometersString = "km";
			this.feetString = "ft";
			this.metersString = "m";
		}
		/// <summary>
		/// The scale bar text font.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Description("The Font object that is used to render the scale bar.")]
		public AspMap.Font Font
		{
			get
			{
				return this.m_font;
			}
		}


		/// <summary>
		/// The scale bar symbol.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Description("The Symbol object that is used to render the scale bar.")]
		public Symbol Symbol
		{
			get
			{
				return this.m_symbol;
			}
		}

		/// <summary>
		/// Determines whether to display the scale bar
		/// </summary>
		public bool Visible
		{
			get
			{
				return this.m_isVisible;
			}
			set
			{
				m_isVisible = value;
			}
		}

		/// <summary>
		/// The unit system (UnitSystem.Imperial/UnitSystem.Metric) of the scale bar.
		/// </summary>
		public UnitSystem BarUnit
		{
			get
			{
				return this.m_units;
			}
			set
			{
				this.m_units = value;
			}
		}

		/// <summary>
		/// The scale bar position (ScaleBarPosition) value). It can be one of the following:
		/// BottomCenter, BottomLeft, BottomRight, TopLeft, TopCenter, TopRight.
		/// </summary>
		public ScaleBarPosition Position
		{
			get
			{
				return this.m_position;
			}
			set
			{
				this.m_position = value;
			}
		}

		/// <summary>
		/// The maximum size of the scale bar in pixles.
		/// </summary>
		public int MaxWidth
		{
			get
			{
				return this.m_maxWidth;
			}
			set
			{
				// Negative widths are ignored and the previous width is kept.
				if (value >= 0)
				{
					this.m_maxWidth = value;
				}
			}
		}

		/// <summary>
		/// The string that is used to indicate miles.
		/// </summary>
		public string MilesString
		{
			get
			{
				return this.milesString;
			}
			set
			{
				// Null is ignored here and in the other unit label setters, because Write passes
				// each label to BinaryWriter.Write(string), which rejects null.
				if (value != null)
				{
					this.milesString = value;
				}
			}
		}

		/// <summary>
		/// The string that is used to indicate kilometers.
		/// </summary>
		public string KilometersString
		{
			get
			{
				return this.kilometersString;
			}
			set
			{
				if (value != null)
				{
					this.kilometersString = value;
				}
			}
		}
		/// <summary>
		/// The string that is used to indicate feet.
		/// </summary>
		public string FeetString
		{
			get
			{
				return this.feetString;
			}
			set
			{
				if (value != null)
				{
					this.feetString = value;
				}
			}
		}
		/// <summary>
		/// The string that is used to indicate meters.
		/// </summary>
		public string MetersString
		{
			get
			{
				return this.metersString;
			}
			set
			{
				if (value != null)
				{
					this.metersString = value;
				}
			}
		}
		/// <summary>
		/// Fields must be read in exactly the order Write emits them. ver goes only to the symbol
		/// and font, so this class's own fields have one layout for every version.
		/// </summary>
		internal void Read(BinaryReader br, int ver)
		{
			this.m_symbol.Read(br, ver);
			this.m_font.Read(br, ver);
			this.m_isVisible = br.ReadBoolean();
			// Units and position take one byte each, so their enum values must stay within 0 to
			// 255.
			this.m_units = (UnitSystem)br.ReadByte();
			this.m_position = (ScaleBarPosition)br.ReadByte();
			// Fields are assigned directly, so the setter checks on MaxWidth and the unit labels
			// do not apply to loaded data.
			this.m_maxWidth = br.ReadInt32();
			this.milesString = br.ReadString();
			this.kilometersString = br.ReadString();
			this.feetString = br.ReadString();
			this.metersString = br.ReadString();
		}
		/// <summary>
		/// Must mirror Read field for field. A change in order or size here shifts every later
		/// field on load.
		/// </summary>
		internal void Write(BinaryWriter writer)
		{
			this.m_symbol.Write(writer);
			this.m_font.Write(writer);
			writer.Write(this.m_isVisible);
			writer.Write((System.Byte)(this.m_units));
			writer.Write((System.Byte)(this.m_position));
			writer.Write(this.m_maxWidth);
			writer.Write(this.milesString);
			writer.Write(this.kilometersString);
			writer.Write(this.feetString);
			writer.Write(this.metersString);
		}
	}
}
