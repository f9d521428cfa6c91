/*
 * String keys for errors raised by the offsite providers, plus two for the WAN handshake proxy.
 * Because they are const, each value is compiled into the code that uses it, so a changed value
 * reaches another assembly only once that assembly is rebuilt.
 */
namespace Lannoto.Providers.Controllers.Helpers
{
    /// <summary>
    /// Error keys thrown by the offsite providers. Each value is its own name, as with the other
    /// ALTERR keys, so the message is looked up from the key.
    /// </summary>
    public static class ErrorConstants
    {
        /// <summary>
        /// The lookup uses the string value, not the field name. Renaming a field keeps the same
        /// message, but editing a value changes which message is found.
        /// </summary>
        public const string ALTERR_OFFSITEPROVIDER_001 = "ALTERR_OFFSITEPROVIDER_001";
        public const string ALTERR_OFFSITEPROVIDER_002 = "ALTERR_OFFSITEPROVIDER_002";
        public const string ALTERR_OFFSITEPROVIDER_003 = "ALTERR_OFFSITEPROVIDER_003";
        public const string ALTERR_OFFSITEPROVIDER_004 = "ALTERR_OFFSITEPROVIDER_004";
        public const string ALTERR_OFFSITEPROVIDER_005 = "ALTERR_OFFSITEPROVIDER_005";
        public const string ALTERR_OFFSITEPROVIDER_006 = "ALTERR_OFFSITEPROVIDER_006";
        public const string ALTERR_OFFSITEPROVIDER_007 = "ALTERR_OFFSITEPROVIDER_007";
        public const string ALTERR_OFFSITEPROVIDER_008 = "ALTERR_OFFSITEPROVIDER_008";
        public const string ALTERR_OFFSITEPROVIDER_009 = "ALTERR_OFFSITEPROVIDER_009";
        public const string ALTERR_OFFSITEPROVIDER_010 = "ALTERR_OFFSITEPROVIDER_010";
        public const string ALTERR_OFFSITEPROVIDER_011 = "ALTERR_OFFSITEPROVIDER_011";
        public const string ALTERR_OFFSITEPROVIDER_012 = "ALTERR_OFFSITEPROVIDER_012";
        /// <summary>
        /// The offsite numbers are not contiguous: after 012 come only 105 and 108.
        /// </summary>
        public const string ALTERR_OFFSITEPROVIDER_105 = "ALTERR_OFFSITEPROVIDER_105";
        public const string ALTERR_OFFSITEPROVIDER_108 = "ALTERR_OFFSITEPROVIDER_108";
        /// <summary>
        /// These two keys have another prefix but live in the same class, so code that throws them
        /// names ErrorConstants too.
        /// </summary>
        public const string ALTERR_WANHANDSHAKEPROXY_003 = "ALTERR_WANHANDSHAKEPROXY_003";
        public const string ALTERR_WANHANDSHAKEPROXY_004 = "ALTERR_WANHANDSHAKEPROXY_004";
    }
}
