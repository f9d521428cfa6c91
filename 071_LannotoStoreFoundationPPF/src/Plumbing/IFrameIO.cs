/*
 * Reads and writes raw frames by frame number, alongside the page store's information.
 */
namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    interface IFrameIO
    {
        PageStoreInfo PageStoreInfo { get; }
        /// <summary>
        /// Reads starting at frameOffset inside the frame, while WriteFrame takes no offset within
        /// the frame.
        /// </summary>
        void ReadFrame(uint frameNumber, int frameOffset, byte[] buffer, int bufferOffset, int count);
        void WriteFrame(uint frameNumber, byte[] buffer, int offsetInBuffer, int count);
    }
}
