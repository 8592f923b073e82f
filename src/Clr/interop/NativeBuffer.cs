namespace Clr.interop
{
/// <summary>
/// Owns a native pointer that is released through NativeMethods.DeleteArray when the buffer is
/// disposed.
/// </summary>
internal class NativeBuffer : context_node_base, System.IDisposable
{
	private unsafe sbyte* _ptr;

	public unsafe NativeBuffer(sbyte** _to_object, string _from_object)
	{
		// The native copy is ANSI and null-terminated, so the caller receives a char-compatible
		// pointer.
		this._ptr = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(_from_object).ToPointer();
		*_to_object = this._ptr;
	}

	private void Cleanup()
	{
		this._do_delete();
	}

	private unsafe void _do_delete()
	{
		// A null pointer means nothing was allocated, so there is nothing to release.
		if (this._ptr != null)
		{
			NativeMethods.DeleteArray(this._ptr);
			this._ptr = null;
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
