using System;
using System.IO;

namespace SpiMngx
{
	/// <summary>
	/// Archive operations that take either a file path or the unread part of a LocalStream.
	/// </summary>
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
			// The length is narrowed to int; the stream itself never exceeds int range.
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			return GetArchiveInfo(pointer, length);
		}

		public FileInfoCollection GetArchiveInfo(string path)
		{
			// Offset 0 means the archive starts at the beginning of the file.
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

		/// <summary>
		/// The entry is extracted into a new LocalStream in memory.
		/// </summary>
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

		/// <summary>
		/// Extracts into a directory rather than to a named file.
		/// </summary>
		public void GetFileDirect(LocalStream buffer, FileInfo info, string destDir)
		{
			int length = (int)(buffer.Length - buffer.Position);
			IntPtr pointer = buffer.GetCurrentPointer();
			this.GetFileDirect(pointer, length, info, destDir);
		}
	}
}
