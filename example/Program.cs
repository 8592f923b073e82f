/*
 * Takes a plug-in folder and file paths from the command line and builds a SpiManager over that
 * folder. It prints each plug-in's kind and About text and the combined file filter, then asks the
 * manager which plug-in reads each remaining file. Picture files get their details printed and are
 * converted to a PNG beside the source. Archive files are read into a pinned buffer, whose address
 * the plug-in uses to list every entry and extract it into a folder named after the archive.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SpiMngx;

/// <summary>
/// A host's part: lists the plug-ins of a folder, then reads each file named with the plug-in that
/// picks it. A picture is saved beside it as .png; an archive is extracted into a folder named
/// after it.
/// </summary>
internal static class Program
{
	private static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.Error.WriteLine("usage: mono Example.exe PLUGIN-FOLDER [FILE...]");
			return 2;
		}
		using (SpiManager manager = new SpiManager(new[] { args[0] }))
		{
			foreach (SusiePlugin spi in manager.Plugins)
			{
				// Load comes before About is read, and Free right after, so no plug-in stays
				// loaded while the list is printed.
				spi.Load();
				Console.WriteLine("{0} plug-in {1}: {2}", spi is ImagePlugin ? "picture" : "archive", spi.SpiPath, spi.About);
				spi.Free();
			}
			Console.WriteLine("filter: {0}", manager.GetFileFilter());

			for (int i = 1; i < args.Length; i++)
			{
				SusiePlugin spi = manager.QueryPlugin(args[i]);
				Console.WriteLine("{0}: {1}", args[i], spi == null ? "no plug-in reads it" : spi.SpiPath);
				// A null from QueryPlugin matches neither pattern, so a file no plug-in reads is
				// only reported.
				if (spi is ImagePlugin image)
					ShowPicture(image, args[i]);
				else if (spi is ArchivePlugin archive)
					Extract(archive, args[i]);
			}
		}
		return 0;
	}

	private static void ShowPicture(ImagePlugin spi, string path)
	{
		PictureInfo info = spi.GetPictureInfo(path);
		Console.WriteLine("  {0} x {1}, {2} bits, text: {3}", info.Width, info.Height, info.ColorDepth, info.Text);
		string png = Path.ChangeExtension(path, ".png");
		spi.SavePicture(path, png, ImageFormat.Png);
		Console.WriteLine("  saved {0}", png);
	}

	private static void Extract(ArchivePlugin spi, string path)
	{
		// ChangeExtension with null strips the extension, e.g. data/a.zip gives the folder data/a.
		string folder = Directory.CreateDirectory(Path.ChangeExtension(path, null)).FullName;
		byte[] archive = File.ReadAllBytes(path);
		// Pinning keeps the array's address fixed while the plug-in reads through the pointer, for
		// both GetArchiveInfo and every GetFileDirect call; the finally block unpins it even when
		// extraction throws.
		GCHandle pinned = GCHandle.Alloc(archive, GCHandleType.Pinned);
		try
		{
			IntPtr pointer = pinned.AddrOfPinnedObject();
			using (FileInfoCollection entries = spi.GetArchiveInfo(pointer, archive.Length))
			{
				foreach (SpiMngx.FileInfo entry in entries)
				{
					Console.WriteLine("  {0}{1}: {2} bytes, {3} packed ({4}), CRC {5:X8}",
						entry.Path, entry.FileName, entry.FileSize, entry.CompSize, entry.Method, entry.CRC);
					spi.GetFileDirect(pointer, archive.Length, entry, folder);
				}
			}
			Console.WriteLine("  extracted into {0}", folder);
		}
		finally
		{
			pinned.Free();
		}
	}
}
