using System.Runtime.InteropServices;

/// <summary>
/// The native functions that the library calls: kernel32's local memory and module functions, and
/// Delete and DeleteArray for what the library itself allocates with Marshal.AllocHGlobal or
/// Marshal.StringToHGlobalAnsi.
/// </summary>
internal static unsafe class NativeMethods
{
	[DllImport("kernel32")]
	public static extern void* LocalLock(void* hMem);

	[DllImport("kernel32")]
	public static extern int LocalUnlock(void* hMem);

	[DllImport("kernel32")]
	public static extern void* LocalFree(void* hMem);

	[DllImport("kernel32")]
	public static extern HINSTANCE__* LoadLibraryW(char* lpLibFileName);

	[DllImport("kernel32")]
	public static extern void* GetProcAddress(HINSTANCE__* hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

	[DllImport("kernel32")]
	public static extern int FreeLibrary(HINSTANCE__* hLibModule);

	public static void Delete(void* ptr)
	{
		Marshal.FreeHGlobal((System.IntPtr)ptr);
	}

	public static void DeleteArray(void* ptr)
	{
		Marshal.FreeHGlobal((System.IntPtr)ptr);
	}
}

/// <summary>
/// A loaded module; only its address is used.
/// </summary>
internal struct HINSTANCE__
{
}

/// <summary>
/// One archive entry as a plug-in reports it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct fileInfo
{
	public fixed sbyte method[8];
	public int position;
	public int compsize;
	public int filesize;
	public int timestamp;
	public fixed sbyte path[200];
	public fixed sbyte filename[200];
	public uint crc;
}

/// <summary>
/// A picture's details as a plug-in reports them; hInfo is ANSI text or null.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct pictureInfo
{
	public int left;
	public int top;
	public int width;
	public int height;
	public ushort x_density;
	public ushort y_density;
	public short colorDepth;
	public void* hInfo;
}

/// <summary>
/// The head of the BITMAPINFO that GetPicture and GetPreview hand back; the RGBQUAD palette
/// follows it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct BITMAPINFOHEADER
{
	public uint biSize;
	public int biWidth;
	public int biHeight;
	public ushort biPlanes;
	public ushort biBitCount;
	public uint biCompression;
	public uint biSizeImage;
	public int biXPelsPerMeter;
	public int biYPelsPerMeter;
	public uint biClrUsed;
	public uint biClrImportant;
}
