using System;
using System.Drawing;

namespace SpiMngx
{
	public class ImagePlugin : SusiePlugin
	{
		internal ImagePlugin(SusiePlugin spi) : base(spi)
		{
		}

		public ImagePlugin(string spiName) : base(spiName)
		{
		}

		public ImagePlugin()
		{
		}

		private unsafe int InternalSavePicture(string destPath, void* hInfo, void* hPixels, System.Drawing.Imaging.ImageFormat format)
		{
			// BMP goes through the native writer; any other format is built as an Image and saved
			// through System.Drawing.
			if (format == System.Drawing.Imaging.ImageFormat.Bmp)
			{
				return InternalSavePicture(destPath, hInfo, hPixels);
			}
			else
			{
				Image image = CreateImage(hInfo, hPixels);
				image.Save(destPath, format);
				// The System.Drawing path always reports 0; failures there surface as exceptions.
				return 0;
			}
		}

		public void SavePicture(LocalStream buffer, string destPath, System.Drawing.Imaging.ImageFormat format)
		{
			// Only the bytes from the current position to the end are passed on, so earlier bytes
			// are skipped.
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			this.SavePicture(pointer, length, destPath, format);
		}

		public void SavePicture(string srcPath, string destPath, System.Drawing.Imaging.ImageFormat format)
		{
			// Offset 0 means the picture starts at the beginning of the file.
			this.SavePicture(srcPath, 0, destPath, format);
		}

		public PictureInfo GetPictureInfo(LocalStream buffer)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			return this.GetPictureInfo(pointer, length);
		}

		public PictureInfo GetPictureInfo(string path)
		{
			return this.GetPictureInfo(path, 0);
		}

		/// <summary>
		/// Returns raw pixel memory along with its header details, and does not build an Image.
		/// </summary>
		public LocalStream GetPicture(LocalStream buffer, out BitmapInfo info)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			return this.GetPicture(pointer, length, out info);
		}

		public LocalStream GetPicture(string path, out BitmapInfo info)
		{
			return this.GetPicture(path, 0, out info);
		}

		/// <summary>
		/// Same input rule as above, but returns a ready-made Image.
		/// </summary>
		public Image GetPicture(LocalStream buffer)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			return GetPicture(pointer, length);
		}

		public Image GetPicture(string path)
		{
			return this.GetPicture(path, 0);
		}

		/// <summary>
		/// Previews follow the same remaining-bytes rule as full pictures.
		/// </summary>
		public LocalStream GetPreview(LocalStream buffer, out BitmapInfo info)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			return this.GetPreview(pointer, length, out info);
		}

		public LocalStream GetPreview(string path, out BitmapInfo info)
		{
			return this.GetPreview(path, 0, out info);
		}

		public Image GetPreview(LocalStream buffer)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			return this.GetPreview(pointer, length);
		}

		public Image GetPreview(string path)
		{
			return this.GetPreview(path, 0);
		}
	}
}
