namespace Lannoto.Store.Foundation.PPF
{
    /// <summary>
    /// Byte markers for page types; they count down from 0xFF with each generation.
    /// </summary>
    internal enum PageType : byte
    {
        /// <summary>
        /// V1.0
        /// </summary>
        Gen1_FirstPage = 0xFF,

        /// <summary>
        /// V1.0
        /// </summary>
        Gen1_NonFirstPage = 0xFE,

        /// <summary>
        /// V2.0
        /// </summary>
        Gen2_FirstPage = 0xFD,

        /// <summary>
        /// V2.0
        /// </summary>
        Gen2_NonFirstPage = 0xFC
    }
}
