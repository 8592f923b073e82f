/*
 * Managed copy of the picture description filled field by field in ImagePlugin.GetPictureInfo. The
 * densities arrive narrowed to short. Text holds the plug-in's optional text, and it stays null
 * when the plug-in returned no text handle. Nothing here points into native memory, so an instance
 * can be kept after the call.
 */
namespace SpiMngx
{
	public sealed class PictureInfo
	{
		private int m_left;
		private int m_top;
		private int m_width;
		private int m_height;
		private short m_xDensity;
		private short m_yDensity;
		private short m_colorDepth;
		private string m_text;

		public int Left
		{
			get
			{
				return m_left;
			}
			set
			{
				this.m_left = value;
			}
		}

		public int Top
		{
			get
			{
				return m_top;
			}
			set
			{
				this.m_top = value;
			}
		}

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

		public short XDensity
		{
			get
			{
				return m_xDensity;
			}
			set
			{
				this.m_xDensity = value;
			}
		}

		public short YDensity
		{
			get
			{
				return m_yDensity;
			}
			set
			{
				this.m_yDensity = value;
			}
		}

		public short ColorDepth
		{
			get
			{
				return m_colorDepth;
			}
			set
			{
				this.m_colorDepth = value;
			}
		}

		public string Text
		{
			get
			{
				return m_text;
			}
			set
			{
				this.m_text = value;
			}
		}

	}
}
