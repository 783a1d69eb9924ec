using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace AspMap
{
	/// <summary>
	/// The legend image: a list of items (icon and text) drawn one under another.
	/// </summary>
	public class Legend
	{
		private class Item
		{
			internal string Text = string.Empty;
			internal LayerType Type;
			internal Symbol Symbol;
		}

		private const int Margin = 4;     // around the items
		private const int Gap = 6;        // between icon and text
		private const int Spacing = 3;    // between rows

		private List<Item> m_items = new List<Item>();
		private int m_width;
		private int m_height;
		private Color m_backColor = Color.White;
		private Font m_font = new Font();
		private int m_iconWidth = 20;
		private int m_iconHeight = 14;
		private ImageFormat m_format = ImageFormat.Png;
		private int m_quality = 75;

		/// <summary>Adds an item with text, type and symbol; returns its index.</summary>
		public int Add(string text, LayerType type, Symbol symbol)
		{
			m_items.Add(new Item { Text = text ?? string.Empty, Type = type, Symbol = symbol });
			return m_items.Count - 1;
		}

		/// <summary>Adds a text-only item (a heading); returns its index.</summary>
		public int Add(string text)
		{
			return Add(text, default(LayerType), null);
		}

		/// <summary>Adds an empty item; returns its index.</summary>
		public int Add()
		{
			return Add(string.Empty);
		}

		/// <summary>Inserts an empty item at index; returns the index.</summary>
		public int Insert(int index)
		{
			m_items.Insert(index, new Item());
			return index;
		}

		/// <summary>The number of items.</summary>
		public int Count { get { return m_items.Count; } }

		/// <summary>The image width in pixels (0 = calculated).</summary>
		public int Width { get { return m_width; } set { m_width = Math.Max(0, value); } }

		/// <summary>The image height in pixels (0 = calculated).</summary>
		public int Height { get { return m_height; } set { m_height = Math.Max(0, value); } }

		/// <summary>The background color.</summary>
		public Color BackColor { get { return m_backColor; } set { m_backColor = value; } }

		/// <summary>The font of the item text.</summary>
		public Font Font { get { return m_font; } }

		/// <summary>The width of the symbol icons in pixels.</summary>
		public int IconWidth { get { return m_iconWidth; } set { if (value > 0) m_iconWidth = value; } }

		/// <summary>The height of the symbol icons in pixels.</summary>
		public int IconHeight { get { return m_iconHeight; } set { if (value > 0) m_iconHeight = value; } }

		/// <summary>The format of the image.</summary>
		public ImageFormat ImageFormat { get { return m_format; } set { m_format = value; } }

		/// <summary>The JPEG quality (0-100).</summary>
		public int ImageQuality { get { return m_quality; } set { if (value >= 0 && value <= 100) m_quality = value; } }

		public Symbol get_ItemSymbol(int index) { return m_items[index].Symbol; }
		public void set_ItemSymbol(int index, Symbol symbol) { m_items[index].Symbol = symbol; }
		public string get_ItemText(int index) { return m_items[index].Text; }
		public void set_ItemText(int index, string text) { m_items[index].Text = text ?? string.Empty; }
		public LayerType get_ItemType(int index) { return m_items[index].Type; }
		public void set_ItemType(int index, LayerType type) { m_items[index].Type = type; }

		/// <summary>
		/// Sets Width and Height to the size the items need.
		/// </summary>
		public void CalculateSize()
		{
			using (Bitmap bmp = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(bmp))
			using (System.Drawing.Font font = m_font.ToGdi(m_font.Size))
			{
				int w = 0, h = 0;
				foreach (Item item in m_items)
				{
					SizeF sz = g.MeasureString(item.Text, font);
					w = Math.Max(w, IconWidth + Gap + (int)Math.Ceiling(sz.Width));
					h += RowHeight(sz) + Spacing;
				}
				m_width = w + 2 * Margin;
				m_height = Math.Max(0, h - Spacing) + 2 * Margin;
			}
		}

		private int RowHeight(SizeF text)
		{
			return Math.Max(IconHeight, (int)Math.Ceiling(text.Height));
		}

		/// <summary>
		/// Draws the legend (Width x Height; a zero side is calculated first).
		/// </summary>
		private Bitmap Draw()
		{
			if (m_width == 0 || m_height == 0)
			{
				int w = m_width, h = m_height;
				CalculateSize();
				if (w > 0) m_width = w;
				if (h > 0) m_height = h;
			}
			Bitmap bmp = new Bitmap(m_width, m_height, PixelFormat.Format32bppArgb);
			using (Graphics g = Graphics.FromImage(bmp))
			using (System.Drawing.Font font = m_font.ToGdi(m_font.Size))
			using (Brush brush = new SolidBrush(m_font.Color))
			{
				g.Clear(m_backColor);
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
				int y = Margin;
				foreach (Item item in m_items)
				{
					SizeF sz = g.MeasureString(item.Text, font);
					int row = RowHeight(sz);
					if (item.Symbol != null)
					{
						System.Drawing.Rectangle box = new System.Drawing.Rectangle(Margin, y + (row - IconHeight) / 2, IconWidth, IconHeight);
						item.Symbol.Draw(g, box, item.Type);
					}
					g.DrawString(item.Text, font, brush, Margin + IconWidth + Gap, y + (row - sz.Height) / 2);
					y += row + Spacing;
				}
			}
			return bmp;
		}

		/// <summary>
		/// The legend image encoded in ImageFormat, as byte[].
		/// </summary>
		public object Image
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					Save(ms);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Saves the image to a file; returns false when it can't be written.
		/// </summary>
		public bool SaveImage(string filename)
		{
			try
			{
				using (FileStream fs = File.Create(filename))
				{
					Save(fs);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Saves the image under a new unique name in folder; returns the file name.
		/// </summary>
		public string SaveTempImage(string folder)
		{
			string name = "legend_" + Guid.NewGuid().ToString("N") + "." + Map.FileExtension(m_format);
			SaveImage(Path.Combine(folder, name));
			return name;
		}

		private void Save(Stream stream)
		{
			using (Bitmap bmp = Draw())
			{
				if (m_format == ImageFormat.Jpeg)
				{
					EncoderParameters ps = new EncoderParameters(1);
					ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)m_quality);
					bmp.Save(stream, Map.JpegEncoder(), ps);
				}
				else
					bmp.Save(stream, Map.GdiFormat(m_format));
			}
		}
	}
}
