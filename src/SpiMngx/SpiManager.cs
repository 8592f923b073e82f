/*
 * Manages one list of image plugins and one of archive plugins. Every constructor goes through
 * _Init, which creates both lists before calling Init. It loads and frees the plugins as a group
 * and looks up a plugin for a file name, trying image plugins before archive plugins.
 * GetFileFilter assembles an OpenFileDialog filter string from each plugin's info entries. Dispose
 * disposes every plugin in both lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace SpiMngx
{
	public partial class SpiManager : IDisposable
	{
		private List<ImagePlugin> m_imagePlugins;
		private List<ArchivePlugin> m_arcPlugins;

		private LoadFlag m_loadFlags;

		public void Init()
		{
			Init(LoadFlag.Default);
		}
		public void Init(string[] searchPath)
		{
			Init(LoadFlag.Default, searchPath);
		}
		public void Init(LoadFlag loadFlags)
		{
			Init(loadFlags, null);
		}

		/// <summary>
		/// The lists are created here so that they exist before Init runs.
		/// </summary>
		private void _Init(LoadFlag loadFlags, string[] searchPath)
		{
			m_arcPlugins = new List<ArchivePlugin>();
			m_imagePlugins = new List<ImagePlugin>();

			Init(loadFlags, searchPath);
		}
		//
		// 概要:
		//  初期化を行うコンストラクタ
		//
		// パラメータ:
		//   loadFlags:
		//     プラグインを自動で読み込む時に使用するフラグ
		//   searchPath:
		//     読み込むプラグインがあるパスの配列
		public SpiManager(LoadFlag loadFlags, string[] searchPath)
		{
			_Init(loadFlags, searchPath);
		}
		//
		// 概要:
		//     初期化を行うコンストラクタ
		//
		// パラメータ:
		//   searchPath:
		//     読み込むプラグインがあるパスの配列
		//
		public SpiManager(string[] searchPath)
		{
			_Init(LoadFlag.Default, searchPath);
		}
		//
		// 概要:
		//     初期化を行うコンストラクタ
		//
		// パラメータ:
		//   loadFlags:
		//     プラグインを自動で読み込む時に使用するフラグ
		//
		public SpiManager(LoadFlag loadFlags)
		{
			_Init(loadFlags, null);
		}
		//
		// 概要:
		//     初期化を行うコンストラクタ
		//
		public SpiManager()
		{
			_Init(LoadFlag.Default, null);
		}

		private void DisposePlugins()
		{
			SusiePlugin spi = null;
			ArchivePlugin arcSpi = null;

			//NOTE: foreach (arcSpi in m_arcPlugins) への代替
			List<ArchivePlugin>.Enumerator itor = m_arcPlugins.GetEnumerator();
			// Archive plugins are disposed before image plugins.
			while (itor.MoveNext())
			{
				arcSpi = itor.Current;
				arcSpi.Dispose();
			}

			List<ImagePlugin>.Enumerator itor2 = m_imagePlugins.GetEnumerator();
			while (itor2.MoveNext())
			{
				spi = itor2.Current;
				spi.Dispose();
			}
		}
		//
		// 概要:
		//     全Susiプラグインを取得
		//
		public List<SusiePlugin> Plugins
		{
			get
			{
				// A new list is built on each call, with image plugins first and then archive
				// plugins, so adding to it does not change the manager.
				List<SusiePlugin> retVal = new List<SusiePlugin>();
				List<ImagePlugin>.Enumerator itor = m_imagePlugins.GetEnumerator();
				while (itor.MoveNext())
				{
					retVal.Add(itor.Current);
				}
				List<ArchivePlugin>.Enumerator itor2 = m_arcPlugins.GetEnumerator();
				while (itor2.MoveNext())
				{
					retVal.Add(itor2.Current);
				}
				return retVal;
			}
		}
		//
		// 概要:
		//     全画像Susieプラグインを取得
		//
		public List<ImagePlugin> ImagePlugins
		{
			// Returns the live internal list, so changes made through it change the plugins the
			// manager uses.
			get { return m_imagePlugins; }
		}
		//
		// 概要:
		//     全書庫Susieプラグインを取得
		//
		public List<ArchivePlugin> ArchivePlugins
		{
			get { return m_arcPlugins; }
		}
		//
		// 概要:
		//     全Susieプラグインをロード
		//
		public void LoadAll()
		{
			SusiePlugin spi = null;
			ArchivePlugin arcSpi = null;

			List<ArchivePlugin>.Enumerator itor = m_arcPlugins.GetEnumerator();
			while (itor.MoveNext())
			{
				arcSpi = itor.Current;
				// Only plugins that are not already loaded are loaded, so calling this twice does
				// not reload anything.
				if (!arcSpi.IsLoaded)
					arcSpi.Load();
			}

			List<ImagePlugin>.Enumerator itor2 = m_imagePlugins.GetEnumerator();
			while (itor2.MoveNext())
			{
				spi = itor2.Current;
				if (!spi.IsLoaded)
					spi.Load();
			}
		}
		//
		// 概要:
		//     全Susieプラグインを解放
		//
		public void FreeAll()
		{
			SusiePlugin spi = null;
			ArchivePlugin arcSpi = null;

			List<ArchivePlugin>.Enumerator itor = m_arcPlugins.GetEnumerator();
			while (itor.MoveNext())
			{
				arcSpi = itor.Current;
				// Free is called on every plugin; plugins that are already unloaded are passed to
				// Free as well.
				arcSpi.Free();
			}

			List<ImagePlugin>.Enumerator itor2 = m_imagePlugins.GetEnumerator();
			while (itor2.MoveNext())
			{
				spi = itor2.Current;
				spi.Free();
			}
		}
		//
		// 概要:
		//     ファイル名からプラグインだけを検索する方法
		//
		// パラメータ:
		//     fileName: ファイル名
		//
		// 返却値:
		//     Susieプラグインのクラス
		public SusiePlugin QueryPlugin(string fileName)
		{
			return QueryPlugin(fileName, IntPtr.Zero);
		}
		//
		// 概要:
		//     ファイル名からプラグインだけを検索する方法
		//
		// パラメータ:
		//   fileName:
		//     ファイル名
		//
		//   buffer:
		//     検査に使用しうるバッファ
		//     ファイルの先頭１キロバイトをここに入れて渡すこと．
		//
		// 返却値:
		//     Susieプラグインのクラス
		//
		public SusiePlugin QueryPlugin(string fileName, LocalStream buffer)
		{
			// Uses the stream's current pointer as the header buffer for the check.
			IntPtr p = buffer.GetCurrentPointer();
			return QueryPlugin(fileName, p);
		}
		//
		// 概要:
		//     ファイル名から画像プラグインだけを検索する方法
		//
		// パラメータ:
		//     fileName: ファイル名
		//
		// 返却値:
		//     Susieプラグインのクラス
		//
		public ImagePlugin QueryImagePlugin(string fileName)
		{
			return QueryImagePlugin(fileName, IntPtr.Zero);
		}
		//
		// 概要:
		//  ファイル名から画像プラグインだけを検索する方法
		//
		// パラメータ:
		//     fileName: ファイル名
		//     buffer: メモリ上に展開されたファイルイメージ
		//
		// 返却値:
		//     Susieプラグインのクラス
		//
		public ImagePlugin QueryImagePlugin(string fileName, LocalStream buffer)
		{
			IntPtr p = buffer.GetCurrentPointer();
			return QueryImagePlugin(fileName, p);
		}
		//
		// 概要:
		//  ファイル名から書庫プラグインだけを検索する方法
		//
		// パラメータ:
		//     fileName: ファイル名
		//
		// 返却値:
		//     Susieプラグインのクラス
		//
		public ArchivePlugin QueryArchivePlugin(string fileName)
		{
			return QueryArchivePlugin(fileName, IntPtr.Zero);
		}

		//
		// 概要:
		//     ファイル名から書庫プラグインだけを検索する方法
		//
		// パラメータ:
		//   fileName:
		//     ファイル名
		//
		//   buffer:
		//     検査に使用しうるバッファ
		//     ファイルの先頭１キロバイトをここに入れて渡すこと．
		//
		// 返却値:
		//     Susieプラグインのクラス
		//
		public ArchivePlugin QueryArchivePlugin(string fileName, LocalStream buffer)
		{
			IntPtr p = buffer.GetCurrentPointer();
			return QueryArchivePlugin(fileName, p);
		}

		//
		// 概要:
		//     ファイル名からプラグインを検索する方法
		//
		// 引数:
		//   fileName:
		//     ファイル名
		//
		//   buffer:
		//     検査に使用しうるバッファ
		//     ファイルの先頭１キロバイトをここに入れて渡すこと．
		//
		// 返却値:
		//     Susieプラグインのクラス
		//
		private unsafe SusiePlugin QueryPluginEx(sbyte* fileName, void* buffer)
		{
			// Image plugins are searched first; archive plugins are tried only when no image
			// plugin matched.
			SusiePlugin ret = QueryAdaptor.FindImagePlugin(m_imagePlugins, fileName, buffer);

			if (ret == null)
			{
				ret = QueryAdaptor.FindArchivePlugin(m_arcPlugins, fileName, buffer);
			}

			return ret;
		}
		//
		// 概要:
		//     アプリケーションの OpenFileDialog クラスで使用するフィルタ文字列を返します
		//
		// パラメータ:
		//   flags:
		//     画像、書庫のどちらか使いたいか指定するflags
		//
		// 返却値:
		//     ファイルの種類のフィルタ文字列
		//
		public string GetFileFilter(FilterFlag flags)
		{
			StringBuilder retSb = new StringBuilder();
			StringBuilder sb = new StringBuilder();
			IList SpiCol = null;
			int i;
			string pluginInfoString;
			// Only the Image and Archive bits choose the plugin set: images, archives, or both.
			switch (flags & (FilterFlag.Image | FilterFlag.Archive))
			{
				case FilterFlag.Image:
					SpiCol = m_imagePlugins;
					sb.Append("All Images|");
					break;
				case FilterFlag.Archive:
					SpiCol = m_arcPlugins;
					sb.Append("All Archives|");
					break;
				case FilterFlag.Image | FilterFlag.Archive:
					SpiCol = Plugins;
					// When both kinds are requested, the label names only the kind that has
					// plugins, and names both when each list is non-empty.
					if (ImagePlugins.Count == 0)
					{
						sb.Append("All Archives|");
					}
					else if (ArchivePlugins.Count == 0)
					{
						sb.Append("All Images|");
					}
					else
					{
						sb.Append("All Images/Archives|");
					}
					break;
			}
			// With no plugins in the chosen set, only the catch-all pattern is returned.
			if (SpiCol.Count == 0)
			{
				//プラグインが一つもない
				//ファイルの種類不明な時を表示
				return "All files|*.*";
			}
			foreach (SusiePlugin spi in SpiCol)
			{
				//まず読み込み
				bool wasLoaded = spi.IsLoaded;
				if (!wasLoaded)
				{
					// An Invalid result from Load counts as failure, and the plugin adds nothing to
					// the filter.
					if (spi.Load() == SpiVer.Invalid)
						continue;
				}
				//ファイルの名前情報
				for (i = 2; ; i += 2)
				{
					// Info entries are read in pairs from index 2 upward: the even index gives the
					// extension pattern and the next index gives its description. The first empty
					// pattern ends the loop.
					pluginInfoString = spi.GetPluginInfo(i);
					if (pluginInfoString.Length == 0) break;

					// With Each set, a separate "|description|pattern" pair is also collected for
					// every entry. For example, a single image plugin with entry 2 "*.bmp" and
					// entry 3 "Bitmap" gives "All Images|*.bmp|All files|*.*|Bitmap|*.bmp".
					if ((flags & FilterFlag.Each) == FilterFlag.Each)
					{
						retSb.Append("|");
						retSb.Append(spi.GetPluginInfo(i + 1));
						retSb.Append("|");
						retSb.Append(pluginInfoString);
					}

					sb.Append(pluginInfoString);
					sb.Append(";");
				}
				// A plugin that was loaded only to read its info is freed again, so its load state
				// is the same as before the call.
				if (!wasLoaded)
					spi.Free();
			}
			//最後の;を消す
			if (sb.Length != 0 && sb[sb.Length - 1] == ';')
			{
				// Removes the trailing ';' left after the last pattern.
				sb.Length = sb.Length - 1;
			}
			sb.Append("|All files|*.*");
			// The per-entry pairs go after the catch-all entry.
			sb.Append(retSb);

			return sb.ToString();
		}
		public string GetFileFilter()
		{
			return GetFileFilter(FilterFlag.Default);
		}

		#region IDisposable メンバ
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
				//
				// マネージ状態を破棄します (マネージ オブジェクト)。
				//
				DisposePlugins();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
