/*
 * Tests the archive plug-in against a zip built in memory. The zip holds a folder entry, an empty
 * entry, deflated text, a nine-byte file, a PPM picture and a nested zip. The constructor writes
 * the zip to the test folder and picks the plug-in through the manager. Tests list the entries,
 * look one up by name, and extract through a pinned copy of the bytes into a LocalStream, a named
 * file or a folder. The last test reads a nested archive and a picture straight from extracted
 * streams.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace SpiMngx.Tests
{
	public unsafe class ArchiveTests : PluginFolder
	{
		/// <summary>
		/// Fifty repeats make the text compressible, so its deflated entry comes out smaller than
		/// the input.
		/// </summary>
		private static readonly byte[] Text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("deflated text ", 50)));
		private static readonly byte[] Digits = Encoding.ASCII.GetBytes("123456789");

		private readonly SpiManager m_manager;
		private readonly string m_zip;
		private readonly ArchivePlugin m_spi;

		public ArchiveTests()
		{
			m_manager = new SpiManager(new[] { Dir });
			m_zip = Write("a.zip", Zip(("folder/text.txt", Text), ("digits.txt", Digits), ("pic.ppm", Ppm),
				("inner.zip", Zip(("in.txt", Digits)))));
			m_spi = m_manager.QueryArchivePlugin(m_zip);
		}

		public override void Dispose()
		{
			m_manager.Dispose();
			base.Dispose();
		}

		private static byte[] Zip(params (string name, byte[] data)[] entries)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
				{
					// a folder entry, and an empty entry, which is stored
					zip.CreateEntry("folder/");
					zip.CreateEntry("empty");
					foreach (var (name, data) in entries)
					{
						using (Stream entry = zip.CreateEntry(name).Open())
							entry.Write(data, 0, data.Length);
					}
				}
				// ToArray runs after the ZipArchive is disposed, because disposing it is what
				// writes the archive's central directory into the stream.
				return stream.ToArray();
			}
		}

		private static byte[] ReadAll(Stream stream)
		{
			MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			return copy.ToArray();
		}

		[Fact]
		public void ArchiveInfoListsTheFileEntries()
		{
			using (FileInfoCollection entries = m_spi.GetArchiveInfo(m_zip))
			{
				// The folder/ entry is not listed, and each name is split into Path and FileName,
				// so text.txt reports the Path folder/.
				Assert.Equal(new[] { "empty", "text.txt", "digits.txt", "pic.ppm", "inner.zip" }, entries.Select(e => e.FileName));
				Assert.Equal("Store", entries[0].Method);
				Assert.Equal("folder/", entries[1].Path);
				Assert.Equal("Deflate", entries[1].Method);
				Assert.Equal(Text.Length, entries[1].FileSize);
				Assert.True(entries[1].CompSize < Text.Length);
				Assert.Equal("", entries[2].Path);
				Assert.Equal(9, entries[2].FileSize);
				// CRC is compared as a signed int, so the expected value is cast with unchecked.
				Assert.Equal(unchecked((int)0xCBF43926), entries[2].CRC);
			}
		}

		[Fact]
		public void FileInfoFindsOneEntryByItsWholeName()
		{
			FileInfo info = m_spi.GetFileInfo(m_zip, "folder/text.txt");
			Assert.Equal("text.txt", info.FileName);
			Assert.Equal(Text.Length, info.FileSize);
			// Lookup needs the whole name: the bare text.txt throws with OtherError.
			Assert.Equal(SpiException.OtherError, Assert.Throws<SpiException>(() => m_spi.GetFileInfo(m_zip, "text.txt")).ErrorCode);
		}

		[Fact]
		public void GetFileExtractsToALocalStream()
		{
			byte[] zip = File.ReadAllBytes(m_zip);
			// fixed pins zip for the whole using statement, since GetFile reads the archive
			// through the pointer.
			fixed (byte* p = zip)
			using (LocalStream data = m_spi.GetFile((System.IntPtr)p, zip.Length, m_spi.GetFileInfo(m_zip, "folder/text.txt")))
			{
				byte[] buffer = new byte[Text.Length + 10];
				Assert.Equal(5, data.Read(buffer, 0, 5));
				// Seeking 10 bytes back from the end and then asking for 20 returns only the last
				// 10. A further read returns 0, and a seek before the start throws IOException
				// without moving Position.
				data.Seek(-10, SeekOrigin.End);
				Assert.Equal(10, data.Read(buffer, 5, 20));
				Assert.Equal(0, data.Read(buffer, 0, 1));
				Assert.Throws<IOException>(() => data.Seek(-1, SeekOrigin.Begin));
				Assert.Equal(Text.Length, data.Position);
				// buffer holds the first 5 bytes at 0-4 and the last 10 bytes at 5-14.
				Assert.Equal(Text.Take(5).Concat(Text.Skip(Text.Length - 10)), buffer.Take(15));
			}
		}

		[Fact]
		public void GetFileWritesANamedFileAndGetFileDirectAFolder()
		{
			byte[] zip = File.ReadAllBytes(m_zip);
			FileInfo info = m_spi.GetFileInfo(m_zip, "folder/text.txt");
			string folder = Directory.CreateDirectory(Path.Combine(Dir, "out")).FullName;
			fixed (byte* p = zip)
			{
				// GetFile writes to exactly the given name, while GetFileDirect writes under the
				// folder using the entry's FileName, giving out/text.txt.
				m_spi.GetFile((System.IntPtr)p, zip.Length, info, Path.Combine(Dir, "named.txt"));
				m_spi.GetFileDirect((System.IntPtr)p, zip.Length, info, folder);
			}
			Assert.Equal(Text, File.ReadAllBytes(Path.Combine(Dir, "named.txt")));
			Assert.Equal(Text, File.ReadAllBytes(Path.Combine(folder, "text.txt")));
		}

		[Fact]
		public void ExtractedEntriesAreReadThroughTheirLocalStream()
		{
			byte[] zip = File.ReadAllBytes(m_zip);
			fixed (byte* p = zip)
			{
				// inner.zip also gets Zip's folder and empty entries; with the folder left out of
				// the list, in.txt sits at index 1.
				using (LocalStream inner = m_spi.GetFile((System.IntPtr)p, zip.Length, m_spi.GetFileInfo(m_zip, "inner.zip")))
				using (FileInfoCollection entries = m_spi.GetArchiveInfo(inner))
				using (LocalStream data = m_spi.GetFile(inner, entries[1]))
					Assert.Equal(Digits, ReadAll(data));

				using (LocalStream picture = m_spi.GetFile((System.IntPtr)p, zip.Length, m_spi.GetFileInfo(m_zip, "pic.ppm")))
				{
					// The extracted picture stream serves as the header buffer for the query and
					// is then decoded; pixel (2,0) is the blue one.
					ImagePlugin spi = m_manager.QueryImagePlugin("pic.ppm", picture);
					using (System.Drawing.Bitmap image = (System.Drawing.Bitmap)spi.GetPicture(picture))
						Assert.Equal(System.Drawing.Color.FromArgb(0, 0, 255).ToArgb(), image.GetPixel(2, 0).ToArgb());
				}
			}
		}
	}
}
