/*
 * Each constant's value is the same text as its name, so nameof(ALTERR_REST_010) and
 * ALTERR_REST_010 give one string. Renaming a constant without its value, or the reverse, breaks
 * that match. Values are const and compiled into callers, so a changed value takes effect only
 * after they are rebuilt.
 */
namespace Lannoto.Services.Rest.Library.Helpers
{
    /// <summary>
    /// Error codes of the REST service's failures (keys of RestExceptions), by the name the service's calls give them.
    /// </summary>
    public static class INTERNALMSG
    {
        /// <summary>
        /// Covers 010 to 093 with gaps. None of these numbers is among ErrorConstants' values, so
        /// across the two classes each listed ALTERR_REST key has exactly one constant.
        /// </summary>
        public const string ALTERR_REST_010 = "ALTERR_REST_010";
        public const string ALTERR_REST_011 = "ALTERR_REST_011";
        public const string ALTERR_REST_013 = "ALTERR_REST_013";
        public const string ALTERR_REST_014 = "ALTERR_REST_014";
        public const string ALTERR_REST_015 = "ALTERR_REST_015";
        public const string ALTERR_REST_016 = "ALTERR_REST_016";
        public const string ALTERR_REST_017 = "ALTERR_REST_017";
        public const string ALTERR_REST_018 = "ALTERR_REST_018";
        public const string ALTERR_REST_019 = "ALTERR_REST_019";
        public const string ALTERR_REST_020 = "ALTERR_REST_020";
        public const string ALTERR_REST_021 = "ALTERR_REST_021";
        public const string ALTERR_REST_059 = "ALTERR_REST_059";
        public const string ALTERR_REST_060 = "ALTERR_REST_060";
        public const string ALTERR_REST_061 = "ALTERR_REST_061";
        public const string ALTERR_REST_062 = "ALTERR_REST_062";
        public const string ALTERR_REST_063 = "ALTERR_REST_063";
        public const string ALTERR_REST_080 = "ALTERR_REST_080";
        public const string ALTERR_REST_084 = "ALTERR_REST_084";
        public const string ALTERR_REST_087 = "ALTERR_REST_087";
        public const string ALTERR_REST_088 = "ALTERR_REST_088";
        public const string ALTERR_REST_089 = "ALTERR_REST_089";
        public const string ALTERR_REST_090 = "ALTERR_REST_090";
        public const string ALTERR_REST_091 = "ALTERR_REST_091";
        public const string ALTERR_REST_092 = "ALTERR_REST_092";
        public const string ALTERR_REST_093 = "ALTERR_REST_093";
    }
}
