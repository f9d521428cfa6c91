/*
 * A fixed-size byte ring buffer that reads from a stream into the free space after its stored
 * bytes and hands bytes out from the front. `offset` marks the front and `Size` counts the stored
 * bytes. Iterators walk the same array from a position set by Seek, wrapping at the end, without
 * consuming any bytes.
 */
namespace Lannoto.Base.Collections
{
	using System;
	using System.IO;

	public class CircularBuffer
	{
		private readonly byte[] internalBuffer;
		private readonly int capacity;
		private int offset;

		public CircularBuffer(int capacity)
		{
			internalBuffer = new byte[capacity];
			this.capacity = capacity;
		}

		public int Size { get; private set; }

		public void Fill(Stream stream)
		{
			// The free space has not wrapped yet, so it fills to the array end and then, once the
			// end is reached, fills the gap before `offset`. For example, with capacity 8, offset
			// 3 and Size 2, it reads into 5..7 and then 0..2.
			if (offset + Size < capacity)
			{
				Size += stream.Read(internalBuffer, offset + Size, capacity - Size - offset);
				if (offset + Size == capacity)
					Size += stream.Read(internalBuffer, 0, offset);
			}
			else
			{
				// The stored data already wraps, so the free space is one run of capacity-Size
				// bytes.
				Size += stream.Read(internalBuffer, (offset + Size) % capacity, capacity - Size);
			}
		}

		public byte this[int index]
		{
			get { return internalBuffer[(offset + index)%capacity]; }
		}

		public void Seek(int relativeOffset, Iterator iterator)
		{
			iterator.Position = (offset + relativeOffset) % capacity;
		}

		public byte[] GetBytes(int count)
		{
			var ret = new byte[count];
			// Copies up to the array end first, then the remainder from index 0.
			var segmentSize = Math.Min(count, capacity - offset);
			Buffer.BlockCopy(internalBuffer, offset, ret, 0, segmentSize);
			if (count - segmentSize > 0)
			{
				Buffer.BlockCopy(internalBuffer, 0, ret, segmentSize, count - segmentSize);
			}
			offset = (offset + count) % capacity;
			Size -= count;
			return ret;
		}

		#region Nested type: Iterator

		public Iterator CreateIterator()
		{
			return new Iterator(internalBuffer);
		}

		public class Iterator
		{
			private readonly byte[] internalBuffer;
			private readonly int capacity;

			internal int Position { get; set; }

			public Iterator(byte[] buffer)
			{
				this.capacity = buffer.Length;
				internalBuffer = buffer;
			}

			public byte NextByte
			{
				get
				{
					var ret = internalBuffer[Position];
					if (++Position == capacity)
						Position = 0;
					return ret;
				}
			}
		}

		#endregion
	}
}
