/*
 * Holds the streams, image and disk identifiers kept together for one virtual disk, and disposes
 * the two streams on Dispose.
 */
using System.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.Disk;
using Vim25Api;

namespace Lannoto.Providers.Vmware.InstantBoot
{
    internal class Connection : System.IDisposable
    {
        public Stream onePassStream;
        public Lannoto.Base.Streams.DifferencingStream differencingStream;
        public OnePassImage onePassImage;
        public string diskUUID;
        public int diskKey;
        public VirtualDisk VirtualDisk;

        #region IDisposable members
        public void Dispose()
        {
            // Each stream is null-checked so Dispose works when it was never assigned; the
            // differencing stream is released first, and onePassImage and VirtualDisk are left
            // alone.
            if (differencingStream != null)
            {
                differencingStream.Dispose();
            }

            if (onePassStream != null)
            {
                onePassStream.Dispose();
            }
        }
        #endregion
    }
}
