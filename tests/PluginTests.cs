/*
 * Tests discovery and the plug-in lifecycle against the prepared folder. It covers which .spi
 * files are listed and as what kind, and how load flags, the registry folder and repeated Init
 * calls change the lists. It also covers loading and freeing, plug-in info strings, lookup by
 * file, the combined filter string and dialog calls. Each test builds its own SpiManager and
 * disposes it.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SpiMngx.Tests
{
	public class PluginTests : PluginFolder
	{
		[Fact]
		public void DiscoverySortsPluginsAndSkipsOtherFiles()
		{
			using (SpiManager manager = new SpiManager(new[] { Dir }))
			{
				Assert.Equal(Path.Combine(Dir, "ppm.spi"), Assert.Single(manager.ImagePlugins).SpiPath);
				Assert.Equal(Path.Combine(Dir, "zip.spi"), Assert.Single(manager.ArchivePlugins).SpiPath);
				Assert.Equal(2, manager.Plugins.Count);
				// Discovery frees each plug-in it lists, so none is loaded afterwards.
				Assert.All(manager.Plugins, spi => Assert.False(spi.IsLoaded));
			}
		}

		[Fact]
		public void LoadFlagsChooseKindsAndRepeats()
		{
			using (SpiManager manager = new SpiManager(LoadFlag.Load00IN, new[] { Dir }))
			{
				Assert.Single(manager.ImagePlugins);
				Assert.Empty(manager.ArchivePlugins);
			}
			using (SpiManager manager = new SpiManager(new[] { Dir }))
			{
				// Init on the same folder again adds nothing. Init with only Load00IN and Load00AM
				// has no IfNeeded, so both plug-ins are added again, giving 4.
				manager.Init(new[] { Dir });
				Assert.Equal(2, manager.Plugins.Count);
				manager.Init(LoadFlag.Load00IN | LoadFlag.Load00AM, new[] { Dir });
				Assert.Equal(4, manager.Plugins.Count);
			}
		}

		[Fact]
		public void SusieDirFindsTheFolderNamedInTheRegistry()
		{
			const string key = @"Software\Takechin\Susie\Plug-in";
			// The test writes the registry value that SusieDir reads and deletes the key in
			// finally, so no other test sees it.
			using (RegistryKey plugin = Registry.CurrentUser.CreateSubKey(key))
				plugin.SetValue("Path", Dir);
			try
			{
				using (SpiManager manager = new SpiManager(LoadFlag.SusieDir | LoadFlag.Load00IN | LoadFlag.Load00AM))
					Assert.Equal(2, manager.Plugins.Count);
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(key);
			}
		}

		[Fact]
		public void LoadAllAndFreeAll()
		{
			using (SpiManager manager = new SpiManager(new[] { Dir }))
			{
				manager.LoadAll();
				Assert.All(manager.Plugins, spi => Assert.True(spi.IsLoaded));
				manager.FreeAll();
				Assert.All(manager.Plugins, spi => Assert.False(spi.IsLoaded));
			}
		}

		[Fact]
		public void PluginInformation()
		{
			using (ImagePlugin spi = new ImagePlugin(Path.Combine(Dir, "ppm.spi")))
			{
				Assert.Equal(SpiVer.ImageApi, spi.Load());
				Assert.Equal("PPM/PGM plug-in (stand-in)", spi.About);
				Assert.Equal("*.ppm", spi.GetPluginInfo(2));
				// An info number beyond the plug-in's entries returns the empty string.
				Assert.Equal("", spi.GetPluginInfo(6));
				// Loading junk.spi through the same object returns Invalid and leaves it unloaded.
				Assert.Equal(SpiVer.Invalid, spi.Load(Path.Combine(Dir, "junk.spi")));
				Assert.False(spi.IsLoaded);
			}
		}

		[Fact]
		public void QueryPicksThePluginThatReadsTheFile()
		{
			using (SpiManager manager = new SpiManager(new[] { Dir }))
			{
				Assert.Same(manager.ImagePlugins[0], manager.QueryPlugin(Write("a.ppm", Ppm)));
				// The choice goes by content: the archive plug-in takes these four header bytes,
				// unknown bytes match no plug-in, and a PPM is not taken by any archive plug-in.
				Assert.Same(manager.ArchivePlugins[0], manager.QueryPlugin(Write("a.zip", new byte[] { 0x50, 0x4B, 3, 4 })));
				Assert.Null(manager.QueryPlugin(Write("a.txt", new byte[] { 1, 2, 3 })));
				Assert.Null(manager.QueryArchivePlugin(Path.Combine(Dir, "a.ppm")));
			}
		}

		[Fact]
		public void FileFilterListsEveryPatternAndLeavesPluginsUnloaded()
		{
			using (SpiManager manager = new SpiManager(new[] { Dir }))
			{
				// The filter begins with every plug-in's patterns joined, then All files, then one
				// pair for each description and pattern.
				Assert.Equal("All Images/Archives|*.ppm;*.pgm;*.zip|All files|*.*|Portable pixmap|*.ppm|Portable graymap|*.pgm|ZIP archive|*.zip",
					manager.GetFileFilter());
				Assert.Equal("All Archives|*.zip|All files|*.*", manager.GetFileFilter(FilterFlag.Archive));
				Assert.All(manager.Plugins, spi => Assert.False(spi.IsLoaded));
			}
		}

		[Fact]
		public void DialogsCallThePluginOrThrowWhereItHasNone()
		{
			using (SpiManager manager = new SpiManager(new[] { Dir }))
			{
				manager.LoadAll();
				manager.ImagePlugins[0].VersionDlg();
				// The image plug-in exports VersionDlg and the archive one does not, so the second
				// call throws NoFunction.
				Assert.Equal(SpiException.NoFunction, Assert.Throws<SpiException>(() => manager.ArchivePlugins[0].VersionDlg()).ErrorCode);
			}
		}
	}
}
