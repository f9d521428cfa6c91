/*
 * Declares the configuration database version numbers and the keys of two settings tables. Each
 * enum starts at zero and numbers later members upward, so inserting or reordering a member shifts
 * every later value.
 */
namespace Lannoto.EndPointBackup.Providers.Manager.Config
{
    public enum ConfigDbVersions
    {
        /// <summary>
        /// NoVersion is 0 and each later member is one higher, so Version5 is 5.
        /// </summary>
        NoVersion = 0,
        Version1,
        Version2,
        Version3,
        Version4,
        Version5
    }

    public enum GeneralTableKeys
    {
        Version = 0,
        MachineName,
        ConfigBackupLocation,
        LicenseInformation,
        MasterEncryptionKey,
        ConfigBackupPassword,
        LastConfigBackupTime,
        UserSslCertPath,
        UserSslCertPassword,
        MyMspId
    }

    public enum CmcSettingsTableKeys
    {
        ClientId = 0,
        MspDetails,
        AgentPassword,
        CustomerEntityId,
        PrivatePublicKeyPair,
        LastSubscriptionUsageSync,
        PublicKeySet,
        TimeZoneSet
    }
}
