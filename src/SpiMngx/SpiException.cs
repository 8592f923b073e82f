/*
 * Carries a plug-in result code in ErrorCode. The constants name the codes that the wrappers
 * compare against, with AllRight meaning success. The constructor passes no message to the base
 * class.
 */
using System;

namespace SpiMngx
{
	public class SpiException : ApplicationException
	{
		private int m_code;

		public const int NoFunction	  = -1;
		public const int AllRight     = 0;
		public const int Abort        = 1;
		public const int NotSupport   = 2;
		public const int OutOfOrder	  = 3;
		public const int NoMemory     = 4;
		public const int MemoryError  = 5;
		public const int FileReadError= 6;
		public const int WindowError  = 7;
		public const int OtherError   = 8;
		public const int FileWriteError = 9;
		public const int EndOfFile    = 10;

		public SpiException(int code)
		{
			m_code = code;
		}


		public int ErrorCode
		{
			get
			{
				return m_code;
			}
		}
	}
}
