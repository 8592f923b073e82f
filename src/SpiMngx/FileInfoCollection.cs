/*
 * Wraps a native block of file-entry records in a disposable list of FileInfo objects. Create
 * locks the block, builds one FileInfo per record until it reaches a record whose first method
 * character is zero, and keeps the handle so that Dispose can later release it with LocalFree.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SpiMngx
{
	/// <summary>
	/// Both Dispose branches pass the record from GetFileInfo to NativeMethods.Delete, so the
	/// native record is deleted whether or not disposing is true.
	/// </summary>
	internal sealed class FileInfo2 : FileInfo, IDisposable
	{
		internal unsafe FileInfo2(fileInfo* info) : base(info)
		{
		}

		#region IDisposable メンバ

		protected void Dispose(bool disposing)
		{
			unsafe
			{
				if (disposing)
					//
					// マネージ状態を破棄します (マネージ オブジェクト)。
					//
					NativeMethods.Delete(GetFileInfo());
				else
				{
					//
					// マネージ以外の状態を破棄します
					//
					NativeMethods.Delete(GetFileInfo());
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
	//
	// 概要:
	//     書庫の情報を示すFileInfoの配列
	//
	[DefaultMember("Item")]
	public sealed class FileInfoCollection : List<FileInfo>, IDisposable
	{
		private unsafe void* m_hInfo;
		private unsafe FileInfoCollection(void* hInfo)
		{
			m_hInfo = hInfo;
		}

		internal unsafe static FileInfoCollection Create(void* hInfo)
		{
			// A null pointer from LocalLock makes Create return null instead of an empty
			// collection, so callers must check the result.
			fileInfo* ptr = (fileInfo*)NativeMethods.LocalLock(hInfo);
			if (ptr == null)
				return null;

			// The entries are built from pointers into the locked block, and the collection keeps
			// the handle so the block is released only through Dispose.
			FileInfoCollection collection = new FileInfoCollection(hInfo);
			//
			// NOTE: 最後のエントリはmethod[0]が必ず0である為、それを見て終端を判定。
			//
			for (; *ptr->method != '\0'; ptr = ptr + 1)
				collection.Add(new FileInfo(ptr));

			return collection;
		}

		#region IDisposable メンバ

		protected unsafe void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The handle is freed only on an explicit Dispose; a null handle is skipped.
				if (m_hInfo != null)
					NativeMethods.LocalFree(m_hInfo);
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
