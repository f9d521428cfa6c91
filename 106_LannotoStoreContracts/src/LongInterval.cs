/*
 * Serializable pair of a 64-bit offset and length; the parameterless constructor leaves both at
 * zero, and neither value is validated.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public class LongInterval
    {
        [DataMember]
        public long Offset;

        [DataMember]
        public long Length;

        public LongInterval() { }

        public LongInterval(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }
    }
}
