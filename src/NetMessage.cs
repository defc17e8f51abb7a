using System;

namespace TorlaNex.Networking
{
	public static class NetMessage
	{
		/// <summary>
		/// Reads and writes values at a position in a buffer and moves the position past them.
		/// Little-endian, as BitConverter and Guid.ToByteArray give.
		/// </summary>
		public static class Converter
		{
			public static int ToInt32(byte[] buffer, ref int readPos)
			{
				int value = BitConverter.ToInt32(buffer, readPos);
				readPos += 4;
				return value;
			}

			public static Guid ToGUID(byte[] buffer, ref int readPos)
			{
				byte[] bytes = new byte[16];
				Buffer.BlockCopy(buffer, readPos, bytes, 0, 16);
				readPos += 16;
				return new Guid(bytes);
			}

			public static void Include(int value, byte[] buffer, ref int writePos)
			{
				Buffer.BlockCopy(BitConverter.GetBytes(value), 0, buffer, writePos, 4);
				writePos += 4;
			}

			public static void Include(Guid value, byte[] buffer, ref int writePos)
			{
				Buffer.BlockCopy(value.ToByteArray(), 0, buffer, writePos, 16);
				writePos += 16;
			}
		}
	}
}
