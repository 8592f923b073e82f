/*
 * Exposes a plug-in's archive functions lpGetArchiveInfo, lpGetFileInfo and lpGetFile. The public
 * overloads accept a LocalStream, a file path or a raw pointer with a length. Each of them reaches
 * one of three private methods, which first check the function pointer with ThrowIfInvalid, then
 * marshal arguments inside a marshal_context, and then pass the result code to ThrowIfError.
 * Extracting an entry only has in-memory forms, so a LocalStream or a pointer is needed for
 * GetFile.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Clr.interop;

namespace SpiMngx
{
	public class ArchivePlugin : SusiePlugin
	{
		internal ArchivePlugin(SusiePlugin spi) : base (spi)
		{
		}

		public ArchivePlugin(string spiName) : base(spiName)
		{
		}

		public ArchivePlugin()
		{
		}

		public FileInfoCollection GetArchiveInfo(LocalStream buffer)
		{
			// Only the bytes from the current position onward are passed, and the stream position
			// is not moved. For example, a 1000-byte stream at position 200 gives a pointer 200
			// bytes in and a length of 800.
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			return GetArchiveInfo(pointer, length);
		}

		public FileInfoCollection GetArchiveInfo(string path)
		{
			return GetArchiveInfo(path, 0);
		}

		public FileInfo GetFileInfo(LocalStream buffer, string fileName)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			return this.GetFileInfo(pointer, length, fileName);
		}

		public FileInfo GetFileInfo(string path, string fileName)
		{
			return this.GetFileInfo(path, 0, fileName);
		}

		public LocalStream GetFile(LocalStream buffer, FileInfo info)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			return GetFile(pointer, length, info);
		}

		public void GetFile(LocalStream buffer, FileInfo info, string destPath)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			this.GetFile(pointer, length, info, destPath);
		}

		public void GetFileDirect(LocalStream buffer, FileInfo info, string destDir)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			this.GetFileDirect(pointer, length, info, destDir);
		}

		public FileInfoCollection GetArchiveInfo(IntPtr pointer, int length)
		{
			return GetArchiveInfo(null, pointer, length);
		}

		/// <summary>
		/// For a file source the int argument is the start offset within the file, not a length.
		/// The path overloads without it pass 0.
		/// </summary>
		public FileInfoCollection GetArchiveInfo(string path, int offset)
		{
			return GetArchiveInfo(path, IntPtr.Zero, offset);
		}

		public FileInfo GetFileInfo(IntPtr pointer, int length, string fileName)
		{
			return GetFileInfo(null, pointer, length, fileName);
		}

		public FileInfo GetFileInfo(string path, int offset, string fileName)
		{
			return GetFileInfo(path, IntPtr.Zero, offset, fileName);
		}

		/// <summary>
		/// The archive is in memory at pointer; the entry comes back as a LocalStream of FileSize bytes.
		/// </summary>
		public unsafe LocalStream GetFile(IntPtr pointer, int length, FileInfo info)
		{
			// With output kind 0x100, dest is the address of hData, which the plug-in fills with a
			// handle. The new LocalStream takes that handle and frees it when disposed. Its length
			// comes from info.FileSize, not from the plug-in.
			void* hData;
			GetFile(pointer, length, info, (sbyte*)&hData, 0x100);
			return new LocalStream(hData, info.FileSize);
		}

		public void GetFile(IntPtr pointer, int length, FileInfo info, string destPath)
		{
			// data is declared first, so the plug-in's handle is freed even if File.Create throws.
			using (LocalStream data = GetFile(pointer, length, info))
			using (FileStream file = File.Create(destPath))
			{
				data.CopyTo(file);
			}
		}

		/// <summary>
		/// The plug-in itself writes the entry into destDir under its FileName.
		/// </summary>
		public unsafe void GetFileDirect(IntPtr pointer, int length, FileInfo info, string destDir)
		{
			using (marshal_context context = new marshal_context())
			{
				// Here the output kind is 0 and dest is the converted directory name instead of a
				// handle slot. The context is disposed only after the native call returns, so
				// anything ToAnsi ties to it lasts for the whole call.
				GetFile(pointer, length, info, ToAnsi(context, destDir), 0);
			}
		}

		//
		// 概要:
		//     pathがnullならpointerのメモリ上の書庫（lengthはその長さ）、
		//     そうでなければファイルpathの書庫（lengthはその開始位置）
		//
		private unsafe FileInfoCollection GetArchiveInfo(string path, IntPtr pointer, int length)
		{
			ThrowIfInvalid(lpGetArchiveInfo);
			void* hInfo;
			using (marshal_context context = new marshal_context())
			{
				ThrowIfError(lpGetArchiveInfo(Input(context, path, pointer, out uint flag), length, flag, &hInfo));
			}
			// By this point the context is already disposed, because only the input arguments
			// needed it. The handle filled by the plug-in goes on to FileInfoCollection.Create.
			return FileInfoCollection.Create(hInfo);
		}

		private unsafe FileInfo GetFileInfo(string path, IntPtr pointer, int length, string fileName)
		{
			ThrowIfInvalid(lpGetFileInfo);
			// The fileInfo record is allocated with AllocHGlobal and wrapped before the call. The
			// plug-in therefore writes directly into the memory that the returned object reads.
			FileInfo2 ret = new FileInfo2((fileInfo*)Marshal.AllocHGlobal(sizeof(fileInfo)));
			int code;
			using (marshal_context context = new marshal_context())
			{
				code = lpGetFileInfo(Input(context, path, pointer, out uint flag), length, ToAnsi(context, fileName), flag, ret.GetFileInfo());
			}
			// On a failing code the wrapper is disposed before ThrowIfError handles the code,
			// since it will not be returned.
			if (code != SpiException.AllRight)
				ret.Dispose();
			ThrowIfError(code);
			return ret;
		}

		//
		// 概要:
		//     メモリ上の書庫から、infoの位置にある項目を取り出す（outputFlagは出力先の種類）
		//
		private unsafe void GetFile(IntPtr pointer, int length, FileInfo info, sbyte* dest, uint outputFlag)
		{
			ThrowIfInvalid(lpGetFile);
			// The entry is reached by moving the archive pointer forward by info.Position and
			// cutting length by the same amount. For example, length 5000 and Position 1200 give
			// the pointer plus 1200 and a length of 3800. The low bit is always OR-ed into
			// outputFlag.
			ThrowIfError(lpGetFile((sbyte*)pointer + info.Position, length - info.Position, dest, outputFlag | 1, null, 0));
		}
	}
}
