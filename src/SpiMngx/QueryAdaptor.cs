/*
 * Returns the first plug-in, in list order, whose IsSupportedEx accepts the given name and buffer,
 * or null if none does. Plug-ins that are already loaded are asked directly and stay loaded either
 * way. Others are loaded for the check and freed again if they decline, so the plug-in returned is
 * always loaded.
 */
using System.Collections.Generic;

namespace SpiMngx
{
	internal class QueryAdaptor
	{

		public static unsafe ImagePlugin FindImagePlugin(List<ImagePlugin> plugins, sbyte* fileName, void* buffer)
		{
			foreach (ImagePlugin spi in plugins)
			{
				if (spi.IsLoaded)
				{
					if (spi.IsSupportedEx(fileName, buffer)) return spi;
				} 
                else
				{
					// A result other than Invalid means loading succeeded; a plug-in that fails to load is
					// skipped.
					SpiVer result = spi.Load();
					if (result != SpiVer.Invalid)
					{
						if (spi.IsSupportedEx(fileName, buffer)) return spi;
						spi.Free();
					}
				}
			}

			return null;
		}

		public static unsafe ArchivePlugin FindArchivePlugin(List<ArchivePlugin> plugins, sbyte* fileName, void* buffer)
		{
			foreach (ArchivePlugin spi in plugins)
			{
				if (spi.IsLoaded)
				{
					if (spi.IsSupportedEx(fileName, buffer)) return spi;
				} 
                else
				{
					SpiVer result = spi.Load();
					if (result != SpiVer.Invalid)
					{
						if (spi.IsSupportedEx(fileName, buffer)) return spi;
						spi.Free();
					}
				}
			}

			return null;
		}

	}
}
