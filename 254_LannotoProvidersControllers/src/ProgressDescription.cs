namespace Lannoto.Providers.Controllers
{
    /// <summary>
    /// Progress texts of the backup controllers; the user interface looks each word up in its
    /// strings.
    /// </summary>
    public static class ProgressDescription
    {
        /// <summary>
        /// Sub-operation codes for a progress object; each constant's value is its own name.
        /// </summary>
        public static class SubOperationWord
        {
            public const string SHADOW_COPY = "SHADOW_COPY";
            public const string FIRST_BACKUP = "FIRST_BACKUP";
            public const string UPDATING_DATA = "UPDATING_DATA";
        }
    }
}
