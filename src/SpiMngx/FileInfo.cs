/*
 * Read-only view over a native fileInfo record that this object does not allocate. Every property
 * reads the record at the time of the call, so the pointer must stay valid while the object is in
 * use. Position is the byte offset that ArchivePlugin.GetFile adds to the archive pointer.
 */
namespace SpiMngx
{
	public class FileInfo
	{
		private unsafe fileInfo* m_info;

		internal unsafe fileInfo* GetFileInfo()
		{
			return m_info;
		}

		internal unsafe FileInfo(fileInfo* info)
		{
			m_info = info;
		}

		public unsafe string FileName
		{
			get
			{
				return new string(m_info->filename);
			}
		}

		public unsafe string Path
		{
			get
			{
				return new string(m_info->path);
			}
		}

		public unsafe string Method
		{
			get
			{
				return new string(m_info->method);
			}
		}

		public unsafe int FileSize
		{
			get
			{
				return m_info->filesize;
			}
		}

		public unsafe int CompSize
		{
			get
			{
				return m_info->compsize;
			}
		}

		public unsafe int Position
		{
			get
			{
				return m_info->position;
			}
		}

		public unsafe int CRC
		{
			get
			{
				return (int)m_info->crc;
			}
		}
	}
}
