/*
 * Describes one extent of a file as a virtual range paired with a physical range; differing
 * lengths mark it as compressed, and a physical length of -1 marks it as resident.
 */
namespace Lannoto.Providers.Snapshot.VssTracker.Data
{
    internal struct LogicalFileExtent
    {
        public long VirtualOffset;
        public long VirtualLength;
        public long PhysicalOffset;
        public long PhysicalLength;


        public bool IsCompressed
        {
            get { return VirtualLength != PhysicalLength; }
        }

        public bool IsResident
        {
            get { return PhysicalLength == -1; }
        }


        public LogicalFileExtent(long virtualOffset, long virtualLength, long physicalOffset, long physicalLength)
        {
            VirtualOffset = virtualOffset;
            VirtualLength = virtualLength;
            PhysicalOffset = physicalOffset;
            PhysicalLength = physicalLength;
        }
    }
}
