using System.ServiceModel;

namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    /// The controller's one web contract, which 154's UserInterfaceServiceManager hosts on a
    /// WebServiceHost: every part of the user-interface service's surface in one contract.
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceService : IUserInterfaceProduct, IUserInterfaceConnectivity, IUserInterfaceJobHandling,
        IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary, IUserInterfaceReporting,
        IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore,
        IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention,
        IUserInterfaceDriveExclusion, IUserInterfaceFileExplorer, IUserInterfaceFileLevelRestore,
        IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings,
        IUserInterfaceLiveChat, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink,
        IUserInterfaceLicensing, IUserInterfaceErrorReporting, IUserInterfaceCentralMonitoringConsole,
        IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification,
        IUserInterfaceMaintenance, IUserInterfaceProxySettings, IUserInterfaceProfileMigration,
        IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceInstantBoot, IUserInterfaceReplication
    {
    }
}
