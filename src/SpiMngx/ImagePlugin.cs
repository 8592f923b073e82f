/*
 * Exposes a plug-in's picture functions lpGetPictureInfo, lpGetPicture and lpGetPreview. Public
 * overloads take a LocalStream (its current position and the remaining length), a path (offset 0
 * unless one is given), or a pointer with a length. All of them reach private methods that pass
 * the source through Input inside a marshal_context. Decode fills two local-memory handles: the
 * header with its colour table, and the pixel bits. GetPixels hands the bits over as a LocalStream
 * that owns them. GetImage copies them into a Bitmap, and SavePicture writes them to a file; both
 * of these free the handles afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Clr.interop;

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

		/// <summary>
		/// BMP output is written straight from the DIB handles. Any other format goes through a
		/// Bitmap built by CreateImage and then image.Save.
		/// </summary>
		private unsafe int InternalSavePicture(string destPath, void* hInfo, void* hPixels, System.Drawing.Imaging.ImageFormat format)
		{
			if (format == System.Drawing.Imaging.ImageFormat.Bmp)
			{
				return InternalSavePicture(destPath, hInfo, hPixels);
			}
			else
			{
				using (Image image = CreateImage(hInfo, hPixels))
					image.Save(destPath, format);
				// The System.Drawing path always reports AllRight; failures there surface as exceptions.
				return SpiException.AllRight;
			}
		}

		public void SavePicture(LocalStream buffer, string destPath, System.Drawing.Imaging.ImageFormat format)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			this.SavePicture(pointer, length, destPath, format);
		}

		public void SavePicture(string srcPath, string destPath, System.Drawing.Imaging.ImageFormat format)
		{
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

		public PictureInfo GetPictureInfo(IntPtr pointer, int length)
		{
			return GetPictureInfo(null, pointer, length);
		}

		public PictureInfo GetPictureInfo(string path, int offset)
		{
			return GetPictureInfo(path, IntPtr.Zero, offset);
		}

		/// <summary>
		/// The returned stream owns the pixel handle, so disposing it frees the decoded bits.
		/// </summary>
		public unsafe LocalStream GetPicture(IntPtr pointer, int length, out BitmapInfo info)
		{
			return GetPixels(lpGetPicture, null, pointer, length, out info);
		}

		public unsafe LocalStream GetPicture(string path, int offset, out BitmapInfo info)
		{
			return GetPixels(lpGetPicture, path, IntPtr.Zero, offset, out info);
		}

		public unsafe Image GetPicture(IntPtr pointer, int length)
		{
			return GetImage(lpGetPicture, null, pointer, length);
		}

		public unsafe Image GetPicture(string path, int offset)
		{
			return GetImage(lpGetPicture, path, IntPtr.Zero, offset);
		}

		public unsafe LocalStream GetPreview(IntPtr pointer, int length, out BitmapInfo info)
		{
			return GetPixels(lpGetPreview, null, pointer, length, out info);
		}

		public unsafe LocalStream GetPreview(string path, int offset, out BitmapInfo info)
		{
			return GetPixels(lpGetPreview, path, IntPtr.Zero, offset, out info);
		}

		public unsafe Image GetPreview(IntPtr pointer, int length)
		{
			return GetImage(lpGetPreview, null, pointer, length);
		}

		public unsafe Image GetPreview(string path, int offset)
		{
			return GetImage(lpGetPreview, path, IntPtr.Zero, offset);
		}

		public void SavePicture(IntPtr pointer, int length, string destPath, ImageFormat format)
		{
			SavePicture(null, pointer, length, destPath, format);
		}

		public void SavePicture(string srcPath, int offset, string destPath, ImageFormat format)
		{
			SavePicture(srcPath, IntPtr.Zero, offset, destPath, format);
		}

		//
		// 概要:
		//     pathがnullならpointerのメモリ上の画像（lengthはその長さ）、
		//     そうでなければファイルpathの画像（lengthはその開始位置）
		//
		private unsafe PictureInfo GetPictureInfo(string path, IntPtr pointer, int length)
		{
			ThrowIfInvalid(lpGetPictureInfo);
			pictureInfo info;
			using (marshal_context context = new marshal_context())
			{
				ThrowIfError(lpGetPictureInfo(Input(context, path, pointer, out uint flag), length, flag, &info));
			}

			PictureInfo ret = new PictureInfo();
			ret.Left = info.left;
			ret.Top = info.top;
			ret.Width = info.width;
			ret.Height = info.height;
			ret.XDensity = (short)info.x_density;
			ret.YDensity = (short)info.y_density;
			ret.ColorDepth = info.colorDepth;
			// The text handle is optional. When it is present, its null-terminated text is copied
			// into Text and the handle is freed here, so the caller is left holding no native
			// memory.
			if (info.hInfo != null)
			{
				ret.Text = new string((sbyte*)NativeMethods.LocalLock(info.hInfo));
				NativeMethods.LocalUnlock(info.hInfo);
				NativeMethods.LocalFree(info.hInfo);
			}
			return ret;
		}

		/// <summary>
		/// Shared by lpGetPicture and lpGetPreview, which have the same signature. The last two
		/// arguments are passed as null and 0. The context is disposed right after the call, and
		/// both handles are left for the caller to free.
		/// </summary>
		private unsafe void Decode(delegate* unmanaged[Stdcall]<sbyte*, int, uint, void**, void**, void*, int, int> func, string path, IntPtr pointer, int length, void** hInfo, void** hPixels)
		{
			ThrowIfInvalid(func);
			using (marshal_context context = new marshal_context())
			{
				ThrowIfError(func(Input(context, path, pointer, out uint flag), length, flag, hInfo, hPixels, null, 0));
			}
		}

		/// <summary>
		/// Copies the header fields out and then frees the header handle. Only the pixel handle
		/// survives, owned by the returned stream.
		/// </summary>
		private unsafe LocalStream GetPixels(delegate* unmanaged[Stdcall]<sbyte*, int, uint, void**, void**, void*, int, int> func, string path, IntPtr pointer, int length, out BitmapInfo info)
		{
			void* hInfo, hPixels;
			Decode(func, path, pointer, length, &hInfo, &hPixels);

			BITMAPINFOHEADER* bih = (BITMAPINFOHEADER*)NativeMethods.LocalLock(hInfo);
			info = new BitmapInfo();
			info.Width = bih->biWidth;
			info.Height = bih->biHeight;
			info.SizeImage = (int)bih->biSizeImage;
			info.XPelsPerMeter = bih->biXPelsPerMeter;
			info.YPelsPerMeter = bih->biYPelsPerMeter;
			info.BitCount = bih->biBitCount;
			info.Planes = bih->biPlanes;
			info.Compression = bih->biCompression;
			info.ClrImportant = bih->biClrImportant;
			info.ClrUsed = bih->biClrUsed;
			info.Palette = GetPalette(bih);
			// size must be taken while bih is still locked, because ImageSize reads the header
			// that is freed two lines later.
			int size = ImageSize(bih);
			NativeMethods.LocalUnlock(hInfo);
			NativeMethods.LocalFree(hInfo);
			return new LocalStream(hPixels, size);
		}

		/// <summary>
		/// Both handles are freed whether CreateImage returns or throws. The Bitmap no longer
		/// depends on them, because every row was copied into it.
		/// </summary>
		private unsafe Image GetImage(delegate* unmanaged[Stdcall]<sbyte*, int, uint, void**, void**, void*, int, int> func, string path, IntPtr pointer, int length)
		{
			void* hInfo, hPixels;
			Decode(func, path, pointer, length, &hInfo, &hPixels);
			try
			{
				return CreateImage(hInfo, hPixels);
			}
			finally
			{
				NativeMethods.LocalFree(hInfo);
				NativeMethods.LocalFree(hPixels);
			}
		}

		private unsafe void SavePicture(string srcPath, IntPtr pointer, int length, string destPath, ImageFormat format)
		{
			void* hInfo, hPixels;
			// Saving always decodes the full picture with lpGetPicture, never the preview.
			Decode(lpGetPicture, srcPath, pointer, length, &hInfo, &hPixels);
			try
			{
				ThrowIfError(InternalSavePicture(destPath, hInfo, hPixels, format));
			}
			finally
			{
				NativeMethods.LocalFree(hInfo);
				NativeMethods.LocalFree(hPixels);
			}
		}

		//
		// 概要:
		//     BMPファイルに書き出す：14バイトのファイルヘッダ、パレット付きのBITMAPINFO、ビット
		//
		private unsafe int InternalSavePicture(string destPath, void* hInfo, void* hPixels)
		{
			// The header and bits stay locked while the file is written and are unlocked in
			// finally. Freeing them is left to the caller.
			BITMAPINFOHEADER* bih = (BITMAPINFOHEADER*)NativeMethods.LocalLock(hInfo);
			byte* bits = (byte*)NativeMethods.LocalLock(hPixels);
			// infoSize covers the header plus 4 bytes per palette entry. For an 8-bit image with
			// biSize 40 and biClrUsed 0, that is 40 + 256 * 4 = 1064 bytes.
			int infoSize = (int)bih->biSize + PaletteCount(bih) * 4;
			int bitsSize = ImageSize(bih);
			try
			{
				using (FileStream file = File.Create(destPath))
				using (BinaryWriter writer = new BinaryWriter(file))
				{
					writer.Write((byte)'B');
					writer.Write((byte)'M');
					// The 14-byte file header is "BM", the total file size, four zero bytes, and
					// the offset of the bits. With infoSize 1064 and bitsSize 30000, it writes
					// 31078 and then 1078.
					writer.Write(14 + infoSize + bitsSize);
					writer.Write(0);
					writer.Write(14 + infoSize);
					// Flush writes the header bytes out before the copies below go straight to the
					// FileStream, bypassing the writer. This keeps the header in front of the DIB
					// data.
					writer.Flush();
					new UnmanagedMemoryStream((byte*)bih, infoSize).CopyTo(file);
					new UnmanagedMemoryStream(bits, bitsSize).CopyTo(file);
				}
				return SpiException.AllRight;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return SpiException.FileWriteError;
			}
			finally
			{
				NativeMethods.LocalUnlock(hInfo);
				NativeMethods.LocalUnlock(hPixels);
			}
		}

		//
		// 概要:
		//     DIBと同じ大きさ・形式のBitmapを作る（行は上から、ピクセルはBitmapが持つ）
		//
		private unsafe Image CreateImage(void* hInfo, void* hPixels)
		{
			BITMAPINFOHEADER* bih = (BITMAPINFOHEADER*)NativeMethods.LocalLock(hInfo);
			byte* bits = (byte*)NativeMethods.LocalLock(hPixels);
			int width = bih->biWidth;
			// The absolute value is used because a negative biHeight marks rows stored top-down.
			int height = Math.Abs(bih->biHeight);
			int stride = Stride(bih);
			PixelFormat format;
			// Any bit count other than 1, 4, 8 or 24, including 16, is given Format32bppRgb.
			switch (bih->biBitCount)
			{
				case 1: format = PixelFormat.Format1bppIndexed; break;
				case 4: format = PixelFormat.Format4bppIndexed; break;
				case 8: format = PixelFormat.Format8bppIndexed; break;
				case 24: format = PixelFormat.Format24bppRgb; break;
				default: format = PixelFormat.Format32bppRgb; break;
			}

			Bitmap bitmap = new Bitmap(width, height, format);
			// Bitmap.Palette returns a copy, so the palette is filled and then assigned back.
			// Entries are copied up to the smaller of the DIB's count and the Bitmap's palette
			// size.
			Color[] colors = GetPalette(bih);
			if (colors != null)
			{
				ColorPalette palette = bitmap.Palette;
				for (int i = 0; i < colors.Length && i < palette.Entries.Length; i++)
					palette.Entries[i] = colors[i];
				bitmap.Palette = palette;
			}

			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
			// For bottom-up data, Bitmap row y takes source row height - 1 - y; with height 3, row
			// 0 reads source row 2. Each row copies the smaller of the two strides, so differing
			// row padding cannot overrun either buffer.
			for (int y = 0; y < height; y++)
			{
				// biHeightが正なら下から上への並び
				byte* src = bits + (long)(bih->biHeight > 0 ? height - 1 - y : y) * stride;
				Buffer.MemoryCopy(src, (byte*)data.Scan0 + (long)y * data.Stride, data.Stride, Math.Min(stride, data.Stride));
			}
			// The handles are only unlocked here; the callers free them.
			bitmap.UnlockBits(data);
			NativeMethods.LocalUnlock(hInfo);
			NativeMethods.LocalUnlock(hPixels);
			return bitmap;
		}

		/// <summary>
		/// Rows are padded to a multiple of 4 bytes. Width 10 at 24 bits gives (240 + 31) / 32 * 4
		/// = 32 bytes, not 30.
		/// </summary>
		private static unsafe int Stride(BITMAPINFOHEADER* bih)
		{
			return (bih->biWidth * bih->biBitCount + 31) / 32 * 4;
		}

		/// <summary>
		/// A zero biSizeImage is allowed, and then the size comes from the stride times the
		/// absolute height. 32-byte rows and a height of -100 give 3200.
		/// </summary>
		private static unsafe int ImageSize(BITMAPINFOHEADER* bih)
		{
			return bih->biSizeImage != 0 ? (int)bih->biSizeImage : Stride(bih) * Math.Abs(bih->biHeight);
		}

		/// <summary>
		/// A nonzero biClrUsed is used as the count. Otherwise depths up to 8 bits imply 2 to the
		/// power of the bit count entries (8 bits gives 256), and deeper images get no palette.
		/// </summary>
		private static unsafe int PaletteCount(BITMAPINFOHEADER* bih)
		{
			if (bih->biClrUsed != 0)
				return (int)bih->biClrUsed;
			return bih->biBitCount <= 8 ? 1 << bih->biBitCount : 0;
		}

		/// <summary>
		/// The colour table starts biSize bytes after the header. Each entry is stored as blue,
		/// green, red and a fourth byte, so the bytes are reordered for Color.FromArgb, which gives
		/// full alpha.
		/// </summary>
		private static unsafe Color[] GetPalette(BITMAPINFOHEADER* bih)
		{
			int count = PaletteCount(bih);
			if (count == 0)
				return null;
			byte* rgbQuad = (byte*)bih + bih->biSize;
			Color[] colors = new Color[count];
			for (int i = 0; i < count; i++)
				colors[i] = Color.FromArgb(rgbQuad[i * 4 + 2], rgbQuad[i * 4 + 1], rgbQuad[i * 4]);
			return colors;
		}
	}
}
