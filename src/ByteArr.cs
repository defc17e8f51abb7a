using System;

namespace TorlaNex.Utilities
{
	/// <summary>
	/// A growable byte buffer. Its backing array may be longer than Length.
	/// </summary>
	public class ByteArr
	{
		private byte[] data = new byte[0];

		/// <summary>
		/// The number of bytes in use
		/// </summary>
		public int Length { get; private set; }

		public byte this[int index]
		{
			get { return data[index]; }
			set { data[index] = value; }
		}

		/// <summary>
		/// Sets the number of bytes in use, keeping the bytes already there when it grows.
		/// </summary>
		public void SetLength(int length)
		{
			if (length > data.Length)
				Array.Resize(ref data, Math.Max(length, data.Length * 2));
			Length = length;
		}

		/// <summary>
		/// The backing array itself: writes through it land in this buffer.
		/// </summary>
		public static implicit operator byte[](ByteArr arr) { return arr.data; }
	}
}
