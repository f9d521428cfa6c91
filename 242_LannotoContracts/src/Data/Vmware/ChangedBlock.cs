/*
 * Describes one changed block as an offset and a length, which are fixed once constructed because
 * both properties are get-only.
 */
namespace Lannoto.Contracts.Data.Vmware
{
    public class ChangedBlock
    {
        public ChangedBlock(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }

        public long Offset { get; }
        public long Length { get; }
    }
}
