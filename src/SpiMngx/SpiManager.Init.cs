/*
 * Fills the manager's two plug-in lists by scanning folders for .spi files and sorting each one by
 * the API version it reports. It also offers lookups that pass a file name, as ANSI text, and an
 * optional header buffer to the query helpers. Init stores the load flags first, because
 * AddPlugins reads them for every file. Folders are scanned in this order: the caller's list, then
 * the registry folder, then the system folder.
 */
using System;
using System.IO;
using Clr;
using Clr.interop;
using Microsoft.Win32;

namespace SpiMngx
{
	public partial class SpiManager
	{
		//
		// 概要:
		//     searchPathの各フォルダ、SusieDirならレジストリのフォルダ、SystemDirならシステムフォルダの
		//     *.spiを読み込み、種類ごとに登録してから解放する
		//
		public void Init(LoadFlag loadFlags, string[] searchPath)
		{
			m_loadFlags = loadFlags;
			if (searchPath != null)
			{
				foreach (string dir in searchPath)
					AddPlugins(dir);
			}
			if ((loadFlags & LoadFlag.SusieDir) == LoadFlag.SusieDir)
			{
				// The wrapper is disposed even when the key is missing; GetKey gives null then,
				// and a Path value that is not a string becomes null, which AddPlugins ignores.
				using (RegistryKeyHandle key = new RegistryKeyHandle(Registry.CurrentUser.OpenSubKey(@"Software\Takechin\Susie\Plug-in")))
				{
					if (key.GetKey() != null)
						AddPlugins(key.GetKey().GetValue("Path") as string);
				}
			}
			if ((loadFlags & LoadFlag.SystemDir) == LoadFlag.SystemDir)
				AddPlugins(Environment.SystemDirectory);
		}

		private void AddPlugins(string dir)
		{
			if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
				return;
			foreach (string path in Directory.GetFiles(dir, "*.spi"))
			{
				// With IfNeeded, a path already in Plugins is skipped, so scanning one folder
				// twice adds nothing; without the flag the same file is listed again.
				if ((m_loadFlags & LoadFlag.IfNeeded) == LoadFlag.IfNeeded && Plugins.Exists(spi => spi.SpiPath == path))
					continue;

				ImagePlugin imageSpi = new ImagePlugin(path);
				// Every file is first loaded as an image plug-in only to read its version; a file
				// that is no plug-in comes back Invalid and is not listed.
				SpiVer ver = imageSpi.Load();
				if (ver == SpiVer.ImageApi && (m_loadFlags & LoadFlag.Load00IN) == LoadFlag.Load00IN)
				{
					m_imagePlugins.Add(imageSpi);
				}
				else if (ver == SpiVer.ArchiveApi && (m_loadFlags & LoadFlag.Load00AM) == LoadFlag.Load00AM)
				{
					// ハンドルはArchivePluginに移る
					ArchivePlugin arcSpi = new ArchivePlugin(imageSpi);
					m_arcPlugins.Add(arcSpi);
					arcSpi.Free();
				}
				// Every path through the loop reaches this Free, so a listed plug-in, one left out
				// by the flags and an Invalid one all end unloaded.
				imageSpi.Free();
			}
		}

		public unsafe SusiePlugin QueryPlugin(string fileName, IntPtr buffer)
		{
			// The ANSI copy of fileName belongs to the context, so the query must finish before
			// the using block disposes it.
			using (marshal_context context = new marshal_context())
			{
				return QueryPluginEx(SusiePlugin.ToAnsi(context, fileName), buffer.ToPointer());
			}
		}

		public unsafe ImagePlugin QueryImagePlugin(string fileName, IntPtr buffer)
		{
			using (marshal_context context = new marshal_context())
			{
				return QueryAdaptor.FindImagePlugin(m_imagePlugins, SusiePlugin.ToAnsi(context, fileName), buffer.ToPointer());
			}
		}

		public unsafe ArchivePlugin QueryArchivePlugin(string fileName, IntPtr buffer)
		{
			using (marshal_context context = new marshal_context())
			{
				return QueryAdaptor.FindArchivePlugin(m_arcPlugins, SusiePlugin.ToAnsi(context, fileName), buffer.ToPointer());
			}
		}
	}
}
