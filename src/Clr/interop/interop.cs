/*
 * Lets one marshal_context dispose, as a group, the objects placed in its _clean_up_list. On an
 * explicit Dispose, each entry that implements IDisposable is disposed in list order and other
 * entries are skipped. A Dispose(false) call leaves every entry alone.
 */
namespace Clr.interop
{
	using System;

	internal class context_node_base
	{
		public static bool _Needs_Context = true;
	}

	internal class marshal_context : System.IDisposable
	{
		internal readonly System.Collections.Generic.LinkedList<object> _clean_up_list = new System.Collections.Generic.LinkedList<object>();

		private void _Track_Back()
		{
			foreach (object o in _clean_up_list)
			{
				IDisposable id = o as IDisposable;
				if (id != null)
				{//If it is disposable, then call the Dispose()
					id.Dispose();
				}
			}
		}

		protected virtual void Dispose(bool isExplicitlyDisposing)
		{
			if ( isExplicitlyDisposing )
			{
				this._Track_Back();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	};
}
