/*
 * Holds a second set of REST error codes as string constants, each valued exactly as its name. The
 * ALTERR_REST class uses the same prefix, but none of the numbers here appears there, so a given
 * code lives in only one of the two classes. Callers must reference the class that holds the code
 * they need.
 */
namespace Lannoto.Services.Rest.Library.Helpers
{
    /// <summary>
    /// Error codes of the REST service's failures (keys of RestExceptions).
    /// </summary>
    public static class ErrorCodeConstants
    {
        /// <summary>
        /// The codes run in groups with gaps between them, such as 022 to 023 and 026 to 036. A gap
        /// here may be a code held in ALTERR_REST, so check both classes before adding one.
        /// </summary>
        public const string ALTERR_REST_022 = "ALTERR_REST_022";
        public const string ALTERR_REST_023 = "ALTERR_REST_023";
        public const string ALTERR_REST_026 = "ALTERR_REST_026";
        public const string ALTERR_REST_027 = "ALTERR_REST_027";
        public const string ALTERR_REST_028 = "ALTERR_REST_028";
        public const string ALTERR_REST_029 = "ALTERR_REST_029";
        public const string ALTERR_REST_030 = "ALTERR_REST_030";
        public const string ALTERR_REST_031 = "ALTERR_REST_031";
        public const string ALTERR_REST_032 = "ALTERR_REST_032";
        public const string ALTERR_REST_033 = "ALTERR_REST_033";
        public const string ALTERR_REST_034 = "ALTERR_REST_034";
        public const string ALTERR_REST_035 = "ALTERR_REST_035";
        public const string ALTERR_REST_036 = "ALTERR_REST_036";
        public const string ALTERR_REST_064 = "ALTERR_REST_064";
        public const string ALTERR_REST_065 = "ALTERR_REST_065";
        public const string ALTERR_REST_066 = "ALTERR_REST_066";
        public const string ALTERR_REST_067 = "ALTERR_REST_067";
        public const string ALTERR_REST_068 = "ALTERR_REST_068";
        public const string ALTERR_REST_069 = "ALTERR_REST_069";
        public const string ALTERR_REST_083 = "ALTERR_REST_083";
        public const string ALTERR_REST_086 = "ALTERR_REST_086";
        public const string ALTERR_REST_094 = "ALTERR_REST_094";
        /// <summary>
        /// A new constant should keep its string equal to its name, like the others, so the code
        /// text and the identifier can be matched directly.
        /// </summary>
        public const string ALTERR_REST_135 = "ALTERR_REST_135";
        public const string ALTERR_REST_152 = "ALTERR_REST_152";
        public const string ALTERR_REST_153 = "ALTERR_REST_153";
        public const string ALTERR_REST_154 = "ALTERR_REST_154";
        public const string ALTERR_REST_155 = "ALTERR_REST_155";
        public const string ALTERR_REST_156 = "ALTERR_REST_156";
        public const string ALTERR_REST_157 = "ALTERR_REST_157";
        public const string ALTERR_REST_167 = "ALTERR_REST_167";
    }
}
