namespace Lannoto.Providers.Controllers
{
    /// <summary>
    /// Operation and sub-operation codes that controllers put in a progress object; the user
    /// interface looks each code up in its strings. Each constant's value is its own name, the
    /// code that the other controllers set as a literal.
    /// </summary>
    public static class ProgressComponentCodes
    {
        public const string INSTANTBOOT = "INSTANTBOOT";
        public const string PREPARING = "PREPARING";
        public const string COMPLETINGRESTORE = "COMPLETINGRESTORE";
        public const string CANCELLING = "CANCELLING";
        public const string COMPLETED = "COMPLETED";
        public const string RESTORING_DATA = "RESTORING_DATA";
        public const string COMPLETING = "COMPLETING";
    }
}
