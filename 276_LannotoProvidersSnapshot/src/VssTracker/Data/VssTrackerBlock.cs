/*
 * Represents a block of bytes held at a 64-bit offset, with value equality and hashing. Two blocks
 * are equal when their offsets and lengths match and their bytes match one for one. Equals hands
 * the byte comparison to ArrayEquals, which compares the buffers through pointers.
 */
using System;
using System.Runtime;

using Lannoto.Contracts.Data.DataStructures;


namespace Lannoto.Providers.Snapshot.VssTracker.Data
{
    public struct VssTrackerBlock
    {
        public readonly ulong Offset;
        public readonly byte[] Data;

        public long Length
        {
            get { return this.Data.Length; }
        }

        public unsafe VssTrackerBlock(ulong offset, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            Offset = offset;
            this.Data = data;
        }

        /// <summary>
        /// Returns true at once for the same reference and false if only one array is null. It
        /// throws if length is negative or longer than either array; otherwise it compares the
        /// first length bytes.
        /// </summary>
        internal static unsafe bool ArrayEquals(byte[] a1, byte[] a2, int length)
        {
            if (a1 == a2)
            {
                return true;
            }

            if (a1 == null || a2 == null)
            {
                return false;
            }

            if (length < 0 || a1.Length < length || a2.Length < length)
            {
                throw new ArgumentException("parameter length is invalid");
            }

            fixed (byte* p1 = a1, p2 = a2)
            {
                byte* d1 = p1;
                byte* d2 = p2;
                int i = 0;

                // Compares eight bytes at a time, as long as a whole eight-byte word is left.
                while (i < length / 8)
                {
                    if (*((long*) d1) != *((long*) d2))
                    {
                        return false;
                    }

                    i++;
                    d1 += 8;
                    d2 += 8;
                }

                // The bits of length pick up the 0 to 7 bytes left over. For length 13, one long
                // covers 8 bytes, bit 4 compares 4 more, bit 2 is clear, and bit 1 compares the
                // last byte: 8+4+1=13.
                if ((length & 4) != 0)
                {
                    if (*((int*) d1) != *((int*) d2))
                    {
                        return false;
                    }

                    d1 += 4;
                    d2 += 4;
                }

                if ((length & 2) != 0)
                {
                    if (*((short*) d1) != *((short*) d2))
                    {
                        return false;
                    }

                    d1 += 2;
                    d2 += 2;
                }

                if ((length & 1) != 0 && *d1 != *d2)
                {
                    return false;
                }

                return true;
            }
        }


        public override bool Equals(object obj)
        {
            if (!(obj is VssTrackerBlock))
            {
                return false;
            }

            // Length is checked before ArrayEquals is called, so the length passed in fits both
            // arrays and never reaches its throw.
            if (((VssTrackerBlock) obj).Offset == this.Offset)
            {
                if (((VssTrackerBlock) obj).Length == this.Length)
                {
                    return ArrayEquals(((VssTrackerBlock) obj).Data, this.Data, this.Data.Length);
                }
            }

            return false;
        }

        public static bool operator ==(VssTrackerBlock a, VssTrackerBlock b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(VssTrackerBlock a, VssTrackerBlock b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// The hash leaves out the contents, but equal blocks share an offset and length, so equal
        /// blocks always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return ObjectHash.CombineHashCodes(this.Offset.GetHashCode(), this.Length.GetHashCode());
        }
    }
}
