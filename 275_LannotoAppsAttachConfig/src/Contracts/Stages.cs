/*
 * Lists the stages the attach-config run can be in, plus the two backup location kinds. Stages are
 * grouped into setup, RENTEVAN steps, AOS steps, final steps and the special end states.
 */
namespace Lannoto.Apps.AttachConfig.Contracts
{
    // Each stage is assigned a numerical value to ensure a static index
    public enum Stage
    {
        /// <summary>
        /// The values run contiguously from 0 to 30. A stage added in the middle forces renumbering
        /// of every later member, while one added at the end takes 31.
        /// </summary>
        Initial = 0,
        InitialValidation = 1,
        Welcome = 2,
        CheckUiClosed = 3,
        StopServices = 4,
        PopulateAttachConfigParams = 5,

        // RENTEVAN steps
        PopulateRENTEVANConfigBackupVersion = 6,
        RestoreRENTEVANConfig = 7,
        CheckFixHostsRequired = 8,
        RequestSourceLocalhostIp = 9,
        FixHosts = 10,
        FixNewLocalhost = 11,
        DiscoverBackupLocations = 12,
        ConnectBackupLocations = 13,
        FixBackupLocationHostLinks = 14,
        RequestNetworkBackupLocationCredentials = 15,

        // AOS steps
        PopulateAOSConfigBackupVersion = 16,
        RestoreAOSConfig = 17,
        CheckIfConfigBackupsExist = 18,
        PopulateInstallations = 19,
        SelectInstallation = 20,
        GetCurrentLocalhost = 21,

        // Final steps
        ConfigRestoreDbFlagSetup = 22,
        DiscoverNotificationSettings = 23,
        FixNotificationSettings = 24,
        FixAosCmcUserAccountPassword = 25,
        FixAttachConfigRestorePassword = 26,
        FixMasterEncryptionKey = 27,

        // Special
        Aborted = 28,
        Error = 29,
        Final = 30,
    }

    /// <summary>
    /// Neither member is given a value, so Primary is 0 and Secondary is 1.
    /// </summary>
    public enum BackupLocationType
    {
        Primary,
        Secondary
    }
}
