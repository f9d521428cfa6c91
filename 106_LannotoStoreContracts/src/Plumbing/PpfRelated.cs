namespace Lannoto.Store.Contracts.Plumbing
{
    /// <summary>
    /// This class describes various aspects of the PPF frames and higher implementations.
    /// This class is the same from OBS
    /// </summary>
    /// <remarks> This class has an equivalent in C#(MiMo).</remarks>
    internal static class PpfRelated
    {
        /// <summary>
        /// The default size of the frames written by a MIMO file manager instance.
        /// </summary>
        /// <remarks> This has an equivalent in C#(MiMo).</remarks>
        public const int DefaultFrameSize = 0x10000;

        /// <summary>
        /// Size in bytes of the header at the start of each page; the default frame size is 0x10000
        /// = 65536 bytes.
        /// </summary>
        public const int PageHeaderSize = 16;
    }
}
