/*
 * Holds REST error codes as string constants whose value is exactly the constant's name, so the
 * text sent matches the identifier used in code. None of these numbers also appears in
 * ErrorCodeConstants.
 */
namespace Lannoto.Services.Rest.Library.Helpers
{
    /// <summary>
    /// Error codes of the REST service's failures (keys of RestExceptions).
    /// </summary>
    public static class ALTERR_REST
    {
        /// <summary>
        /// The numbers here are not contiguous. When adding a code, keep the name and value
        /// identical and check that ErrorCodeConstants does not already hold it.
        /// </summary>
        public const string ALTERR_REST_042 = "ALTERR_REST_042";
        public const string ALTERR_REST_043 = "ALTERR_REST_043";
        public const string ALTERR_REST_073 = "ALTERR_REST_073";
        public const string ALTERR_REST_096 = "ALTERR_REST_096";
        public const string ALTERR_REST_101 = "ALTERR_REST_101";
        public const string ALTERR_REST_102 = "ALTERR_REST_102";
        public const string ALTERR_REST_120 = "ALTERR_REST_120";
        public const string ALTERR_REST_121 = "ALTERR_REST_121";
        public const string ALTERR_REST_122 = "ALTERR_REST_122";
        public const string ALTERR_REST_123 = "ALTERR_REST_123";
        public const string ALTERR_REST_124 = "ALTERR_REST_124";
        public const string ALTERR_REST_125 = "ALTERR_REST_125";
        public const string ALTERR_REST_126 = "ALTERR_REST_126";
        public const string ALTERR_REST_127 = "ALTERR_REST_127";
        public const string ALTERR_REST_128 = "ALTERR_REST_128";
        public const string ALTERR_REST_132 = "ALTERR_REST_132";
        public const string ALTERR_REST_133 = "ALTERR_REST_133";
        public const string ALTERR_REST_142 = "ALTERR_REST_142";
        public const string ALTERR_REST_164 = "ALTERR_REST_164";
    }
}
