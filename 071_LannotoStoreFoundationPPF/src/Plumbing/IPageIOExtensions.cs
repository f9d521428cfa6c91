namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// Some extensions for <see cref="IPageIO"/>.
    /// </summary>
    internal static class IPageIOExtensions
    {
        /// <summary>
        /// Write data to a page.
        /// </summary>
        /// <param name="pageIO">The page IO.</param>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="buffer">The raw data.</param>
        /// <param name="offsetInBuffer">The offset of the data inside the page.</param>
        /// <param name="count">The number of bytes to write.</param>
        public static void WritePage(this IPageIO pageIO, uint pageNumber, byte[] buffer, int offsetInBuffer, int count)
        {
            // The page number is turned into its frame number before writing, so this writes to
            // wherever the page is currently located.
            pageIO.WriteFrame(pageIO.GetFrameNumber(pageNumber), buffer, offsetInBuffer, count);
        }
    }
}
