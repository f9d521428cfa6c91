namespace Lannoto.Providers.Controllers
{
    /// <summary>
    /// Error codes that controllers throw as exception messages; the error message handler looks
    /// the code up in the error resources. Each constant's value is its own name, as the
    /// controllers that throw the code as a literal do.
    /// </summary>
    public static class LannotoErrorsGlobal
    {
        public const string ALTERR_BASERESTORECONTROLLER_001 = "ALTERR_BASERESTORECONTROLLER_001";
        public const string ALTERR_BASERESTORECONTROLLER_002 = "ALTERR_BASERESTORECONTROLLER_002";
        public const string ALTERR_BASERESTORECONTROLLER_004 = "ALTERR_BASERESTORECONTROLLER_004";
        public const string ALTERR_BASERESTORECONTROLLER_006 = "ALTERR_BASERESTORECONTROLLER_006";
        public const string ALTERR_BASERESTORECONTROLLER_007 = "ALTERR_BASERESTORECONTROLLER_007";
        public const string ALTERR_BASERESTORECONTROLLER_008 = "ALTERR_BASERESTORECONTROLLER_008";
        public const string ALTERR_BASERESTORECONTROLLER_009 = "ALTERR_BASERESTORECONTROLLER_009";
        public const string ALTERR_BASERESTORECONTROLLER_011 = "ALTERR_BASERESTORECONTROLLER_011";
        public const string ALTERR_RESTORECORRUPTION_001 = "ALTERR_RESTORECORRUPTION_001";
        public const string ALTERR_VERIFICATION_BACKCOMP_001 = "ALTERR_VERIFICATION_BACKCOMP_001";
    }
}
