using System;
using System.IO;
using System.Text;

namespace SpiMngx.Tests
{
	/// <summary>
	/// A folder with the built stand-in plug-ins, one .spi that is no plug-in, and the files that a
	/// test writes.
	/// </summary>
	public abstract class PluginFolder : IDisposable
	{
		protected readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		// A 3x2 PPM: red, green, blue over (10,20,30), (40,50,60), (70,80,90).
		protected static readonly byte[] Ppm = Pnm("P6\n# made by test\n3 2\n255\n",
			255, 0, 0, 0, 255, 0, 0, 0, 255, 10, 20, 30, 40, 50, 60, 70, 80, 90);

		protected PluginFolder()
		{
			Directory.CreateDirectory(Dir);
			foreach (string name in new[] { "ppm.spi", "zip.spi" })
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(Dir, name));
			File.WriteAllText(Path.Combine(Dir, "junk.spi"), "no plug-in");
		}

		protected static byte[] Pnm(string header, params byte[] pixels)
		{
			byte[] head = Encoding.ASCII.GetBytes(header);
			byte[] data = new byte[head.Length + pixels.Length];
			head.CopyTo(data, 0);
			pixels.CopyTo(data, head.Length);
			return data;
		}

		protected string Write(string name, byte[] data)
		{
			string path = Path.Combine(Dir, name);
			File.WriteAllBytes(path, data);
			return path;
		}

		public virtual void Dispose()
		{
			Directory.Delete(Dir, true);
		}
	}
}
