/*
 * Checks the image plug-in through the manager, using small PPM and PGM files written to the test
 * folder. It covers the reported size, depth and comment, decoding to a Bitmap with the top row
 * first, and the raw BITMAPINFO with its pixel rows. It also covers a half-size preview, saving as
 * BMP and PNG, and errors coming back as SpiException codes.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace SpiMngx.Tests
{
	public class PictureTests : PluginFolder
	{
		private readonly SpiManager m_manager;

		public PictureTests()
		{
			m_manager = new SpiManager(new[] { Dir });
		}

		public override void Dispose()
		{
			m_manager.Dispose();
			base.Dispose();
		}

		[Fact]
		public void PictureInfoGivesSizeDepthAndComment()
		{
			string path = Write("a.ppm", Ppm);
			// The PPM's comment line comes back as Text, and three 8-bit channels give a depth of
			// 24.
			PictureInfo info = m_manager.QueryImagePlugin(path).GetPictureInfo(path);
			Assert.Equal(3, info.Width);
			Assert.Equal(2, info.Height);
			Assert.Equal(24, info.ColorDepth);
			Assert.Equal("made by test", info.Text);
		}

		[Fact]
		public void PictureDecodesToAnImageTheRightWayUp()
		{
			string path = Write("a.ppm", Ppm);
			using (Bitmap image = (Bitmap)m_manager.QueryImagePlugin(path).GetPicture(path))
			{
				// Pixel (0,0) is red, the first pixel in the file; since the raw rows run
				// bottom-up, this shows the Bitmap has been turned the right way up.
				Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), image.GetPixel(0, 0).ToArgb());
				Assert.Equal(Color.FromArgb(70, 80, 90).ToArgb(), image.GetPixel(2, 1).ToArgb());
			}
		}

		[Fact]
		public void RawPictureGivesBitmapInfoAndPaddedRows()
		{
			string path = Write("a.pgm", Pnm("P5 3 2 255\n", 1, 2, 3, 200, 100, 50));
			BitmapInfo info;
			using (LocalStream pixels = m_manager.QueryImagePlugin(path).GetPicture(path, out info))
			{
				Assert.Equal(8, info.BitCount);
				// An 8-bit gray picture carries a 256-entry palette in which entry n is gray n,
				// e.g. 200 maps to (200,200,200).
				Assert.Equal(256, info.Palette.Length);
				Assert.Equal(Color.FromArgb(200, 200, 200), info.Palette[200]);
				// Each 3-byte row is padded to 4 bytes, so two rows take 8. The bottom row
				// (200,100,50) comes first and the top row (1,2,3) starts at 4, so offset 6 holds
				// 3.
				Assert.Equal(8, pixels.Length);
				// rows bottom-up, 4 bytes each: the top row starts at 4
				pixels.Seek(6, SeekOrigin.Begin);
				Assert.Equal(3, pixels.ReadByte());
			}
		}

		[Fact]
		public void PreviewIsHalfTheSize()
		{
			string path = Write("a.ppm", Ppm);
			using (Image preview = m_manager.QueryImagePlugin(path).GetPreview(path))
				Assert.Equal(new Size(2, 1), preview.Size);
		}

		[Fact]
		public void SavePictureWritesBmpAndPng()
		{
			string path = Write("a.ppm", Ppm);
			ImagePlugin spi = m_manager.QueryImagePlugin(path);
			foreach (ImageFormat format in new[] { ImageFormat.Bmp, ImageFormat.Png })
			{
				string dest = Path.Combine(Dir, "saved." + format);
				spi.SavePicture(path, dest, format);
				if (format == ImageFormat.Bmp)
					Assert.Equal(54, System.BitConverter.ToInt32(File.ReadAllBytes(dest), 10));
				using (Bitmap saved = new Bitmap(dest))
				{
					Assert.Equal(new Size(3, 2), saved.Size);
					Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), saved.GetPixel(1, 0).ToArgb());
					Assert.Equal(Color.FromArgb(40, 50, 60).ToArgb(), saved.GetPixel(1, 1).ToArgb());
				}
			}
		}

		[Fact]
		public void PluginFailuresComeBackAsSpiException()
		{
			// The plug-in is taken and loaded directly rather than through a query, so the calls
			// below reach it even for files it does not support.
			ImagePlugin spi = m_manager.ImagePlugins[0];
			spi.Load();
			string text = Write("a.ppm", new byte[] { 1, 2, 3 });
			Assert.Equal(SpiException.NotSupport, Assert.Throws<SpiException>(() => spi.GetPictureInfo(text)).ErrorCode);
			string cut = Write("b.ppm", Pnm("P6 3 2 255\n", 1, 2, 3));
			// A header for 3x2 followed by only three pixel bytes is cut short and gives
			// OutOfOrder.
			Assert.Equal(SpiException.OutOfOrder, Assert.Throws<SpiException>(() => spi.GetPicture(cut)).ErrorCode);
		}
	}
}
