/*
 * Copies a managed string into a UTF-16 block from the global heap, writes the block's address
 * through the caller's pointer, and frees the block with FreeHGlobal on Dispose. Both Dispose
 * paths free it the same way, so the address handed out stays usable only until Dispose runs.
 */
namespace Clr.interop
{
internal class NativeUnicodeString : context_node_base, System.IDisposable
{
	private System.IntPtr _ip;

	public unsafe NativeUnicodeString(char** _to_object, string _from_object)
	{
		this._ip = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(_from_object);
		*_to_object = (char*)this._ip.ToPointer();
	}

	private void Cleanup()
	{
		this._do_delete();
	}

	private void _do_delete()
	{
		// The handle is reset after freeing, so calling Dispose twice frees the block once.
		if (this._ip != System.IntPtr.Zero)
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(this._ip);
			this._ip = System.IntPtr.Zero;
		}
	}

	protected virtual void Dispose(bool fDisposing)
	{
		if (fDisposing)
		{
			this.Cleanup();
		}
		else
		{
			this._do_delete();
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		System.GC.SuppressFinalize(this);
	}
};

}
