/*
 * Holds one plugin library's path, module handle and function pointers. Init clears the handle and
 * pointers, so a new plugin starts out unloaded. The protected copy constructor moves the handle
 * from an existing plugin, so only one object ever frees that library. IsLoaded, Free and Dispose
 * all depend on whether the handle is null.
 */
using System;

namespace SpiMngx
{
	//
	// 概要:
	//     Susie Pluginの機能を提供します
	//
	public partial class SusiePlugin : IDisposable
	{
		#region "PluginManagerからのアクセス"
		internal string mSpiName;
		internal unsafe HINSTANCE__* LibraryHandle;
		internal static unsafe void ThrowIfInvalid(void* func)
		{
			if (func == null)
				throw new SpiException(SpiException.NoFunction);
		}
		//
		// 概要:
		//     失敗していたら、SpiExceptionを送出
		//
		internal static void ThrowIfError(int code)
		{
			// Any code other than AllRight is thrown, and the exception carries that code.
			if (code != SpiException.AllRight) throw new SpiException(code);
		}
		#endregion

		internal unsafe void Init(string spiName)
		{
			LibraryHandle = null;
			mSpiName = spiName;

			lpGetPluginInfo = null;
			lpIsSupported = null;

			lpGetPictureInfo = null;
			lpGetPicture = null;
			lpGetPreview = null;

			lpGetArchiveInfo = null;
			lpGetFileInfo = null;
			lpGetFile = null;

		}

		//
		// 概要:
		//     派生クラス用のコンストラクタ
		//
		// パラメータ:
		//   spi:
		//     派生元のクラスのオブジェクト
		//
		protected unsafe SusiePlugin(SusiePlugin spi)
		{
			mSpiName = spi.mSpiName;
			LibraryHandle = spi.LibraryHandle;
			// Clearing the source's handle moves ownership here, so Free or Dispose on the source
			// object no longer releases the library this object uses.
			spi.LibraryHandle = null;

			lpGetPluginInfo = spi.lpGetPluginInfo;
			lpIsSupported = spi.lpIsSupported;

			lpGetArchiveInfo = spi.lpGetArchiveInfo;
			lpGetFile = spi.lpGetFile;
			lpGetFileInfo = spi.lpGetFileInfo;

			lpGetPicture = spi.lpGetPicture;
			lpGetPictureInfo = spi.lpGetPictureInfo;
			lpGetPreview = spi.lpGetPreview;

		}
		//
		// 概要:
		//     コンストラクタ
		//
		// パラメータ:
		//   spiName:
		//     読み込むプラグインファイルのパスを指定
		//
		protected SusiePlugin(string spiName)
		{
			Init(spiName);
		}
		//
		// 概要:
		//     派生クラス用のコンストラクタ
		//
		protected SusiePlugin()
		{
			Init("");
		}

		public SpiVer Load(string spiPath)
		{
			// The current library is freed before the path changes, so a handle from the previous
			// path is never kept.
			Free();
			mSpiName = spiPath;
			return Load();
		}

		public unsafe void Free()
		{
			if (LibraryHandle != null)
			{
				// The handle is set to null after freeing, so a second call to Free does nothing.
				NativeMethods.FreeLibrary(LibraryHandle);
				LibraryHandle = null;
			}
		}

		public string SpiPath
		{
			get { return mSpiName; }
		}
		public unsafe bool IsLoaded
		{
			get { return LibraryHandle != null; }
		}
		public string About
		{
			get { return GetPluginInfo(1); }
		}
		public bool IsSupported(string fileName)
		{
			return IsSupported(fileName, IntPtr.Zero);
		}
		public bool IsSupported(string fileName, LocalStream buffer)
		{
			IntPtr p = buffer.GetCurrentPointer();
			return IsSupported(fileName, p);
		}
		public void ConfigurationDlg()
		{
			// Passes function code 1 here, while VersionDlg passes 0.
			ConfigurationDlg(IntPtr.Zero, 1);
		}
		public void ConfigurationDlg(int function)
		{
			ConfigurationDlg(IntPtr.Zero, function);
		}
		public void VersionDlg()
		{
			ConfigurationDlg(IntPtr.Zero, 0);
		}

		#region IDisposable メンバ
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
				//
				// マネージ状態を破棄します (マネージ オブジェクト)。
				//
				Free();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
