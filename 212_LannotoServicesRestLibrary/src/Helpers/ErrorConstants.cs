/*
 * Names the REST service's failure codes as compile-time constants. Callers pass a constant's
 * value, and the message is found by that string, so only the value matters at run time. Being
 * const, each value is copied into the calling assemblies when they are built, so changing one
 * here needs those callers rebuilt.
 */
namespace Lannoto.Services.Rest.Library.Helpers
{
    /// <summary>
    /// Error codes of the REST service's failures: REST_ERROR_IDnnn is the RestExceptions key ALTERR_REST_nnn.
    /// </summary>
    public static class ErrorConstants
    {
        /// <summary>
        /// Numbers are sparse, running from 001 to 168 with gaps, and a code not listed has no
        /// constant. None of these numbers appears among INTERNALMSG's constants.
        /// </summary>
        public const string REST_ERROR_ID001 = "ALTERR_REST_001";
        public const string REST_ERROR_ID046 = "ALTERR_REST_046";
        public const string REST_ERROR_ID047 = "ALTERR_REST_047";
        public const string REST_ERROR_ID050 = "ALTERR_REST_050";
        public const string REST_ERROR_ID051 = "ALTERR_REST_051";
        public const string REST_ERROR_ID054 = "ALTERR_REST_054";
        public const string REST_ERROR_ID075 = "ALTERR_REST_075";
        public const string REST_ERROR_ID077 = "ALTERR_REST_077";
        public const string REST_ERROR_ID078 = "ALTERR_REST_078";
        public const string REST_ERROR_ID109 = "ALTERR_REST_109";
        public const string REST_ERROR_ID110 = "ALTERR_REST_110";
        public const string REST_ERROR_ID111 = "ALTERR_REST_111";
        public const string REST_ERROR_ID112 = "ALTERR_REST_112";
        public const string REST_ERROR_ID113 = "ALTERR_REST_113";
        public const string REST_ERROR_ID114 = "ALTERR_REST_114";
        public const string REST_ERROR_ID158 = "ALTERR_REST_158";
        public const string REST_ERROR_ID159 = "ALTERR_REST_159";
        public const string REST_ERROR_ID160 = "ALTERR_REST_160";
        public const string REST_ERROR_ID161 = "ALTERR_REST_161";
        public const string REST_ERROR_ID162 = "ALTERR_REST_162";
        public const string REST_ERROR_ID163 = "ALTERR_REST_163";
        public const string REST_ERROR_ID167 = "ALTERR_REST_167";
        public const string REST_ERROR_ID168 = "ALTERR_REST_168";
    }
}
