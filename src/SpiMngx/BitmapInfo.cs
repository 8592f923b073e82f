/*
 * Managed copy of the header fields and colour table of a decoded DIB, filled by ImagePlugin from
 * the BITMAPINFOHEADER the plug-in returns. The values are copied as they stand. Height keeps its
 * sign, and a positive value means the rows are stored bottom-up. SizeImage may be 0, while the
 * length of the pixel stream is computed separately. ImagePlugin sets Palette to null when the
 * header implies no colour table.
 */
namespace SpiMngx
{
	using System;
	using System.Drawing;

	public sealed class BitmapInfo
	{
		private int m_width;
		private int m_height;
		private int m_sizeImage;
		private int m_xPelsPerMeter;
		private int m_yPelsPerMeter;
		private UInt16 m_bitCount;
		private UInt16 m_planes;
		private UInt32 m_biCompression;
		private UInt32 m_clrImportant;
		private UInt32 m_clrUsed;
		private Color[] m_palette;

		public int Width
		{
			get
			{
				return m_width;
			}
			set
			{
				this.m_width = value;
			}
		}

		public int Height
		{
			get
			{
				return m_height;
			}
			set
			{
				this.m_height = value;
			}
		}

		public int SizeImage
		{
			get
			{
				return m_sizeImage;
			}
			set
			{
				this.m_sizeImage = value;
			}
		}

		public int XPelsPerMeter
		{
			get
			{
				return m_xPelsPerMeter;
			}
			set
			{
				this.m_xPelsPerMeter = value;
			}
		}

		public int YPelsPerMeter
		{
			get
			{
				return m_yPelsPerMeter;
			}
			set
			{
				this.m_yPelsPerMeter = value;
			}
		}

		public UInt16 BitCount
		{
			get
			{
				return m_bitCount;
			}
			set
			{
				this.m_bitCount = value;
			}
		}

		public UInt16 Planes
		{
			get
			{
				return m_planes;
			}
			set
			{
				this.m_planes = value;
			}
		}

		public UInt32 Compression
		{
			get
			{
				return m_biCompression;
			}
			set
			{
				this.m_biCompression = value;
			}
		}

		public UInt32 ClrImportant
		{
			get
			{
				return m_clrImportant;
			}
			set
			{
				this.m_clrImportant = value;
			}
		}

		public UInt32 ClrUsed
		{
			get
			{
				return m_clrUsed;
			}
			set
			{
				this.m_clrUsed = value;
			}
		}

		public Color[] Palette
		{
			get
			{
				return m_palette;
			}
			set
			{
				this.m_palette = value;
			}
		}
	}
}
