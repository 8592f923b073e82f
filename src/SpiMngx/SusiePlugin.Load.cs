/*
 * Binds a plug-in DLL to unmanaged stdcall function pointers and wraps its basic entry points.
 * Load loads the module by its wide path, looks up each export by name and reads the API tag from
 * GetPluginInfo(0). It keeps the module only when that tag is the image or archive one. The other
 * methods pass their pointer to ThrowIfInvalid before calling it. ToAnsi and Input turn managed
 * strings into ANSI pointers that stay valid only until the given marshal_context is disposed.
 */
using System;
using System.IO;
using Clr.interop;

namespace SpiMngx
{
	public partial class SusiePlugin
	{
		#region "プラグインの関数"
		/// <summary>
		/// Set by Load from GetProcAddress; an export the module lacks leaves its pointer null.
		/// </summary>
		internal unsafe delegate* unmanaged[Stdcall]<int, sbyte*, int, int> lpGetPluginInfo;
		internal unsafe delegate* unmanaged[Stdcall]<sbyte*, void*, int> lpIsSupported;

		internal unsafe delegate* unmanaged[Stdcall]<sbyte*, int, uint, pictureInfo*, int> lpGetPictureInfo;
		internal unsafe delegate* unmanaged[Stdcall]<sbyte*, int, uint, void**, void**, void*, int, int> lpGetPicture;
		internal unsafe delegate* unmanaged[Stdcall]<sbyte*, int, uint, void**, void**, void*, int, int> lpGetPreview;

		internal unsafe delegate* unmanaged[Stdcall]<sbyte*, int, uint, void**, int> lpGetArchiveInfo;
		internal unsafe delegate* unmanaged[Stdcall]<sbyte*, int, sbyte*, uint, fileInfo*, int> lpGetFileInfo;
		internal unsafe delegate* unmanaged[Stdcall]<sbyte*, int, sbyte*, uint, void*, int, int> lpGetFile;
		#endregion

		//
		// 概要:
		//     SpiPathのプラグインを読み込み、APIのバージョンを返す
		//     読み込めないもの、00IN・00AM以外のものはInvalidで、読み込まれないまま
		//
		public unsafe SpiVer Load()
		{
			using (marshal_context context = new marshal_context())
			{
				char* path;
				// The wide path buffer belongs to the context, so LoadLibraryW has to run inside
				// this using block.
				context._clean_up_list.AddLast(new NativeUnicodeString(&path, mSpiName));
				LibraryHandle = NativeMethods.LoadLibraryW(path);
			}

			lpGetPluginInfo = (delegate* unmanaged[Stdcall]<int, sbyte*, int, int>)NativeMethods.GetProcAddress(LibraryHandle, "GetPluginInfo");
			lpIsSupported = (delegate* unmanaged[Stdcall]<sbyte*, void*, int>)NativeMethods.GetProcAddress(LibraryHandle, "IsSupported");

			lpGetPictureInfo = (delegate* unmanaged[Stdcall]<sbyte*, int, uint, pictureInfo*, int>)NativeMethods.GetProcAddress(LibraryHandle, "GetPictureInfo");
			lpGetPicture = (delegate* unmanaged[Stdcall]<sbyte*, int, uint, void**, void**, void*, int, int>)NativeMethods.GetProcAddress(LibraryHandle, "GetPicture");
			lpGetPreview = (delegate* unmanaged[Stdcall]<sbyte*, int, uint, void**, void**, void*, int, int>)NativeMethods.GetProcAddress(LibraryHandle, "GetPreview");

			lpGetArchiveInfo = (delegate* unmanaged[Stdcall]<sbyte*, int, uint, void**, int>)NativeMethods.GetProcAddress(LibraryHandle, "GetArchiveInfo");
			lpGetFileInfo = (delegate* unmanaged[Stdcall]<sbyte*, int, sbyte*, uint, fileInfo*, int>)NativeMethods.GetProcAddress(LibraryHandle, "GetFileInfo");
			lpGetFile = (delegate* unmanaged[Stdcall]<sbyte*, int, sbyte*, uint, void*, int, int>)NativeMethods.GetProcAddress(LibraryHandle, "GetFile");

			SpiVer ver = SpiVer.Invalid;
			if (lpGetPluginInfo != null)
			{
				// 先頭4文字 "00IN" / "00AM" をintとして読む
				sbyte* buf = stackalloc sbyte[16];
				*(int*)buf = 0;
				// The first four bytes were zeroed beforehand, so a plug-in that writes less than
				// four leaves zeros behind rather than stack contents.
				lpGetPluginInfo(0, buf, 16);
				// The four tag characters are read as one int and compared with the SpiVer values.
				ver = (SpiVer)(*(int*)buf);
			}
			// This branch catches a module without GetPluginInfo as well as any tag other than the
			// two accepted, e.g. a text file named junk.spi, which the tests then see as not
			// loaded.
			if (ver != SpiVer.ImageApi && ver != SpiVer.ArchiveApi)
			{
				// 関数ポインタも残さない
				Free();
				Init(mSpiName);
				return SpiVer.Invalid;
			}
			return ver;
		}

		public unsafe string GetPluginInfo(int infono)
		{
			ThrowIfInvalid(lpGetPluginInfo);
			sbyte* buf = stackalloc sbyte[1024];
			int length = lpGetPluginInfo(infono, buf, 1024);
			// The returned length is clamped to 0..1023: a negative return gives an empty string,
			// and e.g. 2000 gives 1023 characters, so the read stays inside the buffer.
			return new string(buf, 0, Math.Max(0, Math.Min(length, 1023)));
		}

		public unsafe bool IsSupported(string fileName, IntPtr buffer)
		{
			using (marshal_context context = new marshal_context())
			{
				return IsSupportedEx(ToAnsi(context, fileName), buffer.ToPointer());
			}
		}

		//
		// 概要:
		//     bufferがnullの時は、ファイルの先頭2KBを読んで渡す（ファイルの終わりより後は0）
		//
		internal unsafe bool IsSupportedEx(sbyte* fileName, void* buffer)
		{
			ThrowIfInvalid(lpIsSupported);
			if (buffer != null)
				return lpIsSupported(fileName, buffer) != 0;

			byte[] head = new byte[2048];
			// The path is rebuilt from the ANSI bytes only to open the file; the plug-in still
			// receives the original fileName pointer.
			using (FileStream stream = File.OpenRead(new string(fileName)))
				stream.Read(head, 0, head.Length);
			// head stays pinned only for this single call.
			fixed (byte* p = head)
				return lpIsSupported(fileName, p) != 0;
		}

		public unsafe void ConfigurationDlg(IntPtr parent, int function)
		{
			// ConfigurationDlg is looked up on every call rather than in Load, so a module without
			// it throws only when the dialog is asked for.
			delegate* unmanaged[Stdcall]<void*, int, int> lpConfigurationDlg = (delegate* unmanaged[Stdcall]<void*, int, int>)NativeMethods.GetProcAddress(LibraryHandle, "ConfigurationDlg");
			ThrowIfInvalid(lpConfigurationDlg);
			ThrowIfError(lpConfigurationDlg(parent.ToPointer(), function));
		}

		//
		// 概要:
		//     pathがnullならメモリ上のpointer（flagは1）、そうでなければANSIにしたファイル名path（flagは0）
		//
		internal static unsafe sbyte* Input(marshal_context context, string path, IntPtr pointer, out uint flag)
		{
			flag = path == null ? 1u : 0u;
			// e.g. Input(context, null, p, out f) returns p with f = 1, while a path returns its
			// ANSI copy with f = 0 and ignores pointer.
			return path == null ? (sbyte*)pointer : ToAnsi(context, path);
		}

		//
		// 概要:
		//     文字列をANSIのchar*にする。contextの破棄まで有効
		//
		internal static unsafe sbyte* ToAnsi(marshal_context context, string s)
		{
			sbyte* p;
			// The buffer whose address is written to p is registered in the context's clean-up
			// list, so it is released when the context is disposed.
			context._clean_up_list.AddLast(new NativeBuffer(&p, s));
			return p;
		}
	}
}
