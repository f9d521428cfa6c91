/*
 * Gives compile-time names to the error keys of the allowed-operation checks, a backup provider
 * and a backup controller. Code raises or looks up an error by the key string the constant holds,
 * not by the name. Because the constants are const, their strings are copied into each calling
 * assembly when it is built. A name's number part is carried into the key unchanged, so
 * AllowedManager_014 holds ALTERR_ALLOWED_014, and the digits, leading zeros included, must stay
 * the same in both.
 */
namespace Lannoto.Base.Errors.ConversionToCodes
{
    /// <summary>
    /// Message names of the allowed-operation checks mapped to their error keys
    /// (AllowedManager_nnn is ALTERR_ALLOWED_nnn); the message is looked up from the key.
    /// </summary>
    public static class LannotoMessageCodes
    {
        /// <summary>
        /// Numbers run 006 to 029, 103 to 110, 205 to 208 and 310, with gaps, and a check whose
        /// number isn't listed has no constant.
        /// </summary>
        public const string AllowedManager_006 = "ALTERR_ALLOWED_006";
        public const string AllowedManager_008 = "ALTERR_ALLOWED_008";
        public const string AllowedManager_009 = "ALTERR_ALLOWED_009";
        public const string AllowedManager_010 = "ALTERR_ALLOWED_010";
        public const string AllowedManager_011 = "ALTERR_ALLOWED_011";
        public const string AllowedManager_014 = "ALTERR_ALLOWED_014";
        public const string AllowedManager_015 = "ALTERR_ALLOWED_015";
        public const string AllowedManager_016 = "ALTERR_ALLOWED_016";
        public const string AllowedManager_017 = "ALTERR_ALLOWED_017";
        public const string AllowedManager_019 = "ALTERR_ALLOWED_019";
        public const string AllowedManager_020 = "ALTERR_ALLOWED_020";
        public const string AllowedManager_023 = "ALTERR_ALLOWED_023";
        public const string AllowedManager_025 = "ALTERR_ALLOWED_025";
        public const string AllowedManager_026 = "ALTERR_ALLOWED_026";
        public const string AllowedManager_027 = "ALTERR_ALLOWED_027";
        public const string AllowedManager_028 = "ALTERR_ALLOWED_028";
        public const string AllowedManager_029 = "ALTERR_ALLOWED_029";
        public const string AllowedManager_103 = "ALTERR_ALLOWED_103";
        public const string AllowedManager_104 = "ALTERR_ALLOWED_104";
        public const string AllowedManager_105 = "ALTERR_ALLOWED_105";
        public const string AllowedManager_106 = "ALTERR_ALLOWED_106";
        public const string AllowedManager_108 = "ALTERR_ALLOWED_108";
        public const string AllowedManager_110 = "ALTERR_ALLOWED_110";
        public const string AllowedManager_205 = "ALTERR_ALLOWED_205";
        public const string AllowedManager_206 = "ALTERR_ALLOWED_206";
        public const string AllowedManager_208 = "ALTERR_ALLOWED_208";
        public const string AllowedManager_310 = "ALTERR_ALLOWED_310";
        /// <summary>
        /// Licensing keys keep LICENSING in the key too: AllowedManager_LICENSING_805 holds
        /// ALTERR_ALLOWED_LICENSING_805, not ALTERR_ALLOWED_805, so the two families never share a
        /// key. Every number from 800 to 820 is present, 21 constants in all.
        /// </summary>
        public const string AllowedManager_LICENSING_800 = "ALTERR_ALLOWED_LICENSING_800";
        public const string AllowedManager_LICENSING_801 = "ALTERR_ALLOWED_LICENSING_801";
        public const string AllowedManager_LICENSING_802 = "ALTERR_ALLOWED_LICENSING_802";
        public const string AllowedManager_LICENSING_803 = "ALTERR_ALLOWED_LICENSING_803";
        public const string AllowedManager_LICENSING_804 = "ALTERR_ALLOWED_LICENSING_804";
        public const string AllowedManager_LICENSING_805 = "ALTERR_ALLOWED_LICENSING_805";
        public const string AllowedManager_LICENSING_806 = "ALTERR_ALLOWED_LICENSING_806";
        public const string AllowedManager_LICENSING_807 = "ALTERR_ALLOWED_LICENSING_807";
        public const string AllowedManager_LICENSING_808 = "ALTERR_ALLOWED_LICENSING_808";
        public const string AllowedManager_LICENSING_809 = "ALTERR_ALLOWED_LICENSING_809";
        public const string AllowedManager_LICENSING_810 = "ALTERR_ALLOWED_LICENSING_810";
        public const string AllowedManager_LICENSING_811 = "ALTERR_ALLOWED_LICENSING_811";
        public const string AllowedManager_LICENSING_812 = "ALTERR_ALLOWED_LICENSING_812";
        public const string AllowedManager_LICENSING_813 = "ALTERR_ALLOWED_LICENSING_813";
        public const string AllowedManager_LICENSING_814 = "ALTERR_ALLOWED_LICENSING_814";
        public const string AllowedManager_LICENSING_815 = "ALTERR_ALLOWED_LICENSING_815";
        public const string AllowedManager_LICENSING_816 = "ALTERR_ALLOWED_LICENSING_816";
        public const string AllowedManager_LICENSING_817 = "ALTERR_ALLOWED_LICENSING_817";
        public const string AllowedManager_LICENSING_818 = "ALTERR_ALLOWED_LICENSING_818";
        public const string AllowedManager_LICENSING_819 = "ALTERR_ALLOWED_LICENSING_819";
        public const string AllowedManager_LICENSING_820 = "ALTERR_ALLOWED_LICENSING_820";
        /// <summary>
        /// These two leave the AllowedManager family: the key's middle part is the upper-cased
        /// first part of the name, so BackupProvider_112 gives ALTERR_BACKUPPROVIDER_112.
        /// AllowedManager, by contrast, maps to ALLOWED alone, so no single rule builds every key
        /// from its name.
        /// </summary>
        public const string BackupProvider_112 = "ALTERR_BACKUPPROVIDER_112";
        public const string BaseBackupController_045 = "ALTERR_BASEBACKUPCONTROLLER_045";
    }
}
