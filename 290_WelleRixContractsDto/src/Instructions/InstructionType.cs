namespace WelleRix.Contracts.Dto.Instructions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Enum defining the differents types of instructions
    /// </summary>
    [Serializable]
    [DataContract]
    public enum InstructionType
    {
        /// <summary>
        /// An instruction for taking a backup
        /// </summary>
        [EnumMember] Backup = 0,

        /// <summary>
        /// An instruction for a restore
        /// </summary>
        [EnumMember] Restore = 1,

        /// <summary>
        /// An instruction for an offsite copy
        /// </summary>
        [EnumMember] OffsiteCopy = 2,

        /// <summary>
        /// An instruction for an offsite restore
        /// </summary>
        [EnumMember] OffsiteRestore = 3,

        /// <summary>
        /// An instruction for a seed to disk
        /// </summary>
        [EnumMember] SeedToDisk = 4,

        /// <summary>
        /// An instruction for infrastructure update
        /// </summary>
        [EnumMember] InfrastructureUpdate = 5,
        
        /// <summary>
        /// An instruction "Ack" for restore pings
        /// </summary>
        [EnumMember] Acknowledgment = 6,

        /// <summary>
        /// An instruction for requesting a ApplianceManager for a given tenant.
        /// </summary>
        [EnumMember] AddSiteManager = 7,
        
        /// <summary>
        /// An instruction for verifying validity of a ServerBackupLocation.
        /// </summary>
        [EnumMember] VerifyBackupLocation = 8,

        /// <summary>
        /// An instruction for requesting the list of directories from the AOS.
        /// </summary>
        [EnumMember] DirectoryList = 9,

        /// <summary>
        /// An instruction for requesting the list of configured restorable data from the AOS.
        /// </summary>
        [EnumMember] ConfiguredRestorableData = 10,

        /// <summary>
        /// An instruction for requesting the list of unconfigured restorable data from the AOS.
        /// </summary>
        [EnumMember] UnconfiguredRestorableData = 11,

        /// <summary>
        /// An instruction for sending a job error message that will short-circuit the existing queued up job instructions.
        /// </summary>
        [EnumMember] JobErrorMessage = 12,

        /// <summary>
        /// An instruction for verifying the validity of the given decryption key against a given backup folder.
        /// </summary>
        [EnumMember] VerifyDecryptionKey = 13,

        /// <summary>
        /// Members with explicit numbers keep them whatever their position. A member without one
        /// takes the previous value plus one: RequestAccountBackupLocation follows CdpUpdate = 53,
        /// so it is 54, and the run through Office365Activity covers 54 to 65. Inserting or moving
        /// a member inside that run shifts all the members after it in the run. DataContract sends
        /// member names, while code that casts integers relies on the numbers, so renaming and
        /// renumbering each break something.
        /// </summary>
        [EnumMember] GetDriveList = 14,

        /// <summary>
        /// AssignLicenseKey is 15 and has no doc comment of its own; its pairing with
        /// UnassignLicenseKey rests on the name only.
        /// </summary>
        [EnumMember] AssignLicenseKey = 15,

        /// <summary>
        /// Value 17 is never assigned: CreateNewFolder jumps to 18. An integer 17 cast to
        /// InstructionType is still accepted by C#, but it matches no named member. Any check on
        /// incoming values has to allow for such gaps.
        /// </summary>
        [EnumMember] UnassignLicenseKey = 16,

        /// <summary>
        /// An instruction for creating a new folder (a.k.a. Server Backup Location) on the host's disk.
        /// </summary>
        [EnumMember] CreateNewFolder = 18,

        /// <summary>
        /// An instruction for testing the connection between a Site Manager and a host.
        /// </summary>
        [EnumMember] TestHostConnection = 19,

        /// <summary>
        /// An instruction for indicating that the host agent should be upgraded.
        /// </summary>
        [EnumMember] HostAgentUpgrade = 20,

        /// <summary>
        /// An instruction for updating the active mode (replication or restore) of the Site Manager or Off-Site Library
        /// </summary>
        [EnumMember] ActiveModeUpdate = 21,

        /// <summary>
        /// An instruction to trigger verification an rediscovery of a VM
        /// </summary>
        [EnumMember] Rediscover = 22,

        /// <summary>
        /// An instruction for showing the backup/restore operation history
        /// </summary>
        [EnumMember] OperationHistory = 23,

        /// <summary>
        /// An instruction for stopping an ongoing job
        /// </summary>
        [EnumMember] AbortJob = 24,

        /// <summary>
        /// An instruction for showing the backup/restore job errors
        /// </summary>
        [EnumMember] ErrorHistory = 25,

        /// <summary>
        /// An instruction for overriding the notification service
        /// </summary>
        [EnumMember] NotificationServiceOverride = 26,

        /// <summary>
        /// An instruction for overriding the MSP intervals in Agent
        /// </summary>
        [EnumMember] AgentMspIntervalsOverride = 27,

        /// <summary>
        /// An instruction for clearing data in Agent on MSP termination
        /// </summary>
        [EnumMember] ClearMspData = 28,

        /// <summary>
        /// An instruction for signing out from E-mail client
        /// </summary>
        [EnumMember] Logout = 29,

        /// <summary>
        /// An instruction for SPLA update
        /// </summary>
        [EnumMember] SplaUpdate = 30,
        
        /// <summary>
        /// An instruction for refreshing SPLA keys
        /// </summary>
        [EnumMember] RefreshSplaKeys = 31,
        
        /// <summary>
        /// An instruction for agent update
        /// </summary>
        [EnumMember] PushUpdate = 32,

        /// <summary>
        /// An instruction that signals that a config download is needed for an agent
        /// </summary>
        [EnumMember] ConfigDownload = 33,

        /// <summary>
        /// An instruction for testing the connection for a new Server Backup Location.
        /// </summary>
        [EnumMember] TestConnectionBackupLocation = 34,

        /// <summary>
        /// An instruction for fetching backup settings from the ABR host.
        /// </summary>
        [EnumMember] BackupSettings = 35,

        /// <summary>
        /// An instruction to retrieve the backup location pool.
        /// </summary>
        [EnumMember] BackupLocationPool = 36,

        /// <summary>
        /// An instruction to set the master encryption key option enabled for an account in ABR.
        /// </summary>
        [EnumMember] SetMasterEncryptionKey = 37,
        
        /// <summary>
        /// An instruction to set the default backup location pool for an account in ABR.
        /// </summary>
        [EnumMember] SetDefaultBackupLocationPool = 38,
        
        /// <summary>
        /// An instruction to delete an account's backup location pool in ABR.
        /// </summary>
        [EnumMember] DeleteBackupLocationPool = 39,
        
        /// <summary>
        /// An instruction to set the subscribers of a customer's backup location pool.
        /// </summary>
        [EnumMember] SetBackupLocationSubscribers = 40,

        /// <summary>
        /// An instruction to assign a force backup location pool template for the given customer accounts.
        /// </summary>
        [EnumMember] ForceTemplateAssignment = 41,
        
        /// <summary>
        /// An instruction to clear customer data on BC's connectors.
        /// </summary>
        [EnumMember] StartFromScratch = 42,
        
        /// <summary>
        /// An instruction to add customer Connector
        /// </summary>
        [EnumMember] AddConnector = 43,

        /// <summary>
        /// An instruction for requesting the paginated list of configured restorable data from the AOS.
        /// </summary>
        [EnumMember] PagedConfiguredRestorableData = 44,

        /// <summary>
        /// An instruction for requesting the paginated list of unconfigured restorable data from the AOS.
        /// </summary>
        [EnumMember] PagedUnconfiguredRestorableData = 45,

        /// <summary>
        /// An instruction to create a new account for a customer.
        /// </summary>
        [EnumMember] AddAccount = 46,
        
        /// <summary>
        /// An instruction to update an existing account for a customer.
        /// </summary>
        [EnumMember] UpdateAccount = 47,

        /// <summary>
        /// An instruction to delete an existing account of customer.
        /// </summary>
        [EnumMember] DeleteAccount = 48,

        /// <summary>
        /// An instruction to enable/disable an existing account.
        /// </summary>
        [EnumMember] SetAccountAccess = 49,

        /// <summary>
        /// An instruction to forward the password an account. Used in BackupSettings.
        /// </summary>
        [EnumMember] ForwardPassword = 50,
        
        /// <summary>
        /// An instruction to regenerate an account password.
        /// </summary>
        [EnumMember] RegenerateAccountPassword = 51,

        /// <summary>
        /// An instruction that signals that a Cdp update is needed for an agent
        /// </summary>
        [EnumMember] CdpUpdate = 53,

        /// <summary>
        /// An instruction to request an offsite location for an account.
        /// </summary>
        [EnumMember] RequestAccountBackupLocation,

        /// <summary>
        /// An instruction to update a given account backup location on an offsite server.
        /// </summary>
        [EnumMember] UpdateAccountBackupLocation,
        
        /// <summary>
        /// An instruction to add a new OffsiteServer in BC.
        /// </summary>
        [EnumMember] AddOffsiteServer,
        
        /// <summary>
        /// An instruction to update an OffsiteServer IP address or port.
        /// </summary>
        [EnumMember] UpdateOffsiteServerIpAndPorts,
        
        /// <summary>
        /// An instruction to manually refresh the accounts and backup location of an OffsiteServer.
        /// </summary>
        [EnumMember] RefreshOffsiteServerAccounts,
        
        /// <summary>
        /// An instruction to get all accounts and their details on an OffsiteServer.
        /// </summary>
        [EnumMember] GetAllOffsiteServerAccounts,
        
        /// <summary>
        /// An instruction to switch an unamanged OffsiteServer account to a managed one.
        /// </summary>
        [EnumMember] SwitchUnmanagedOffsiteServerAccountToManaged,
        
        /// <summary>
        /// An instruction to switch an unmanaged offsite server account location
        /// to a managed one.
        /// </summary>
        [EnumMember] SwitchUnmanagedOffsiteServerBackupLocationToManaged,
        
        /// <summary>
        /// An instruction to send the storage reports for an OffsiteServer.
        /// </summary>
        [EnumMember] SendStorageReports,
        
        /// <summary>
        /// An instruction to validate the account password of an OffsiteServer.
        /// </summary>
        [EnumMember] VerifyOffsiteServerAccountPassword,
        
        /// <summary>
        /// Instruction to signal reception of the initial Tenant Id from Microsoft consent
        /// </summary>
        [EnumMember] OfficeTenantIdAcquired,

        /// <summary>
        /// Instruction to trigger activity probe.
        /// </summary>
        [EnumMember] Office365Activity,
        
        /// <summary>
        /// An instruction to retrieve volumes of an agent.
        /// </summary>
        [EnumMember] RetrieveVolumes = 89,
        
        /// <summary>
        /// An instruction to retrieve the backup schedules of an agent.
        /// </summary>
        [EnumMember] RetrieveBackupSchedules = 90,
        
        /// <summary>
        /// An instruction to retrieve the backup settings of an agent.
        /// </summary>
        [EnumMember] RetrieveBackupSettings = 91,
        
        /// <summary>
        /// An instruction to retrieve the machine details of an agent.
        /// </summary>
        [EnumMember] RetrieveMachineDetails = 92,
        
        /// <summary>
        /// An instruction to check if the backup encryption key is set.
        /// </summary>
        [EnumMember] IsBackupEncryptionKeySet = 93,
        
        /// <summary>
        /// An instruction to set an agent's backup settings.
        /// </summary>
        [EnumMember] SetBackupSettings = 94,
        
        /// <summary>
        /// An instruction to retrieve the FBL restorable servers of an agent.
        /// </summary>
        [EnumMember] RetrieveRestorableServers = 95,
        
        /// <summary>
        /// An instruction to retrieve the FBL restorable versions of an agent.
        /// </summary>
        [EnumMember] RetrieveRestorableVersions = 96,
        
        /// <summary>
        /// An instruction to retrieve the backed up volumes of an agent.
        /// </summary>
        [EnumMember] RetrieveBackedUpVolumes = 97,
        
        /// <summary>
        /// An instruction to set the license key value on an agent.
        /// </summary>
        [EnumMember] SetLicenseKey = 98,
        
        /// <summary>
        /// An instruction to test the hypervisor connection.
        /// </summary>
        [EnumMember] TestHypervisorConnection = 99,
        
        /// <summary>
        /// An instruction to set the protected volumes of an agent
        /// </summary>
        [EnumMember] SetProtectedVolumes = 100,

        /// <summary>
        /// An instruction to test a Solution Accelerator connection on an agent
        /// </summary>
        [EnumMember] TestAosConnection = 101,

        /// <summary>
        /// An instruction to fetch Vm Offsite Copy Locations for the MyAccount widget.
        /// </summary>
        [EnumMember] VmOffsiteCopyLocationsWithStatus = 102,

        /// <summary>
        /// An instruction to update the connection priorities of local Backup location pools.
        /// </summary>
        [EnumMember] SetBackupLocationPoolsBackupPriority = 103,
        
        /// <summary>
        /// An instruction to enable or disable multiple offsite and CDS backup location pools.
        /// </summary>
        [EnumMember] SetMultipleOffsiteBackupLocationPoolsEnabledState = 104,
        
        /// <summary>
        /// An instruction to notify BE of the creation of an Endpoint manager
        /// </summary>
        [EnumMember] EndpointManagerAdded = 105,
        
        /// <summary>
        /// An instruction to signal the installation status of an endpoint manager.
        /// </summary>
        [EnumMember] EndpointManagerInstallationStatus = 106,
        
        /// <summary>
        /// An instruction to update an account's backup policies.
        /// </summary>
        [EnumMember] SetBackupPolicies = 107,
        
        /// <summary>
        /// An instruction to retrieve the backup policies of an account.
        /// </summary>
        [EnumMember] RetrieveBackupPolicies = 108,
        
        /// <summary>
        /// An instruction to assign a backup policy to one or more endpoints.
        /// </summary>
        [EnumMember] AssignBackupPolicies = 109,
        
        /// <summary>
        /// An instruction to delete one or more backup policies.
        /// </summary>
        [EnumMember] DeleteBackupPolicies = 110,
        
        /// <summary>
        /// An instruction to change an account's default backup policy.
        /// </summary>
        [EnumMember] ChangeDefaultBackupPolicies = 111,
        
        /// <summary>
        /// An instruction to unlink an endpoint from management
        /// </summary>
        [EnumMember] DeleteEndpoints = 112,
        
        /// <summary>
        /// An isntruction to retrieve an account's backup locations with crp endpoints.
        /// </summary>
        [EnumMember] RetrieveBackupLocations = 113,

        /// <summary>
        /// An instruction to delete an account's backup locations.
        /// </summary>
        [EnumMember] DeleteBackupLocations = 114,
        
        /// <summary>
        /// An instruction to retrieve the EndpointAgent installation details.
        /// </summary>
        [EnumMember] RetrieveInstallationDetails = 115,
        
        /// <summary>
        /// An instruction to unlink Endpointagents from CMC.
        /// </summary>
        [EnumMember] UnlinkFromCmc = 116,
        
        /// <summary>
        /// An instruction to approve a list of endpoints.
        /// </summary>
        [EnumMember] ApproveEndpoints = 117,

        /// <summary>
        /// An instruction to delete backup data of an endpoint.
        /// </summary>
        [EnumMember] DeleteBackupData = 118,
        
        /// <summary>
        /// An instruction to trigger report failure report and error report generation for crp.
        /// </summary>
        [EnumMember] GenerateAndSendErrorReports = 119,

        /// <summary>
        /// An instruction to request restorable endpoints in HPC.
        /// </summary>
        [EnumMember] RetrieveRestorableEndpoints = 120,
        
        /// <summary>
        /// An instruction to start a granular restore session.
        /// </summary>
        [EnumMember] StartGranularRestoreSession = 121,
        
        /// <summary>
        /// An instruction to retrieve the contents of a given endpoint directory.
        /// </summary>
        [EnumMember] RetrieveGranularRestoreDirectories = 122,
        
        /// <summary>
        /// An instruction to retrieve cataloged files in an endpoint.
        /// </summary>
        [EnumMember] FilterGranularRestoreFiles = 123,
        
        /// <summary>
        /// An instruction to end a granular restore session.
        /// </summary>
        [EnumMember] EndGranularRestoreSession = 125,

        /// <summary>
        /// An instruction to update or cancel an update on an endpoint.
        /// </summary>
        [EnumMember] UpdateInformation = 126,

        /// <summary>
        /// An instruction to set an endpoint's backup location.
        /// </summary>
        [EnumMember] SetBackupLocation = 127,
        
        /// <summary>
        /// An instruction to indicate that the customer consent for Start From Scratch
        /// has arrived
        /// </summary>
        [EnumMember] ConsentToStartFromScratch = 128,
        
        /// <summary>
        /// Value 124 is unassigned, between FilterGranularRestoreFiles = 123 and
        /// EndGranularRestoreSession = 125. Values 66 to 88 and 52 are unassigned as well. Giving
        /// one of them to a new member is legal, but an old integer that used that value would then
        /// map to it.
        /// </summary>
        [EnumMember] ConfigureInstallation = 129,
        
        /// <summary>
        /// RetrieveInstallationConfiguration is 130, the next value after ConfigureInstallation =
        /// 129.
        /// </summary>
        [EnumMember] RetrieveInstallationConfiguration = 130,

        /// <summary>
        /// An instruction to get the number of endpoints that require agent upgrade and count of endpoints.
        /// </summary>
        [EnumMember] RetrieveEndpoints = 131,

        /// <summary>
        /// This member is declared before SetEndpointAgents but holds the higher value, 133. With
        /// explicit values, declaration order has no effect on the numbers. An implicit member
        /// added directly after this one would get 134 and silently share ModifyIpAddress's value.
        /// </summary>
        [EnumMember] UnconfigureCustomer = 133,
        
        /// <summary>
        /// SetEndpointAgents is 132. An implicit member added after it would get 133 and silently
        /// duplicate UnconfigureCustomer, because C# allows two names for one enum value.
        /// </summary>
        [EnumMember] SetEndpointAgents = 132,

        /// <summary>
        /// ModifyIpAddress is 134 and fills the value right after UnconfigureCustomer, so neither
        /// 132 nor 133 can take an implicit follower.
        /// </summary>
        [EnumMember] ModifyIpAddress = 134,

        /// <summary>
        /// An instruction to configure the customer encryption key pair
        /// </summary>
        [EnumMember] ConfigureCustomerEncryption = 135,
        
        /// <summary>
        /// An instruction to delete group labels on endpoints.
        /// </summary>
        [EnumMember] DeleteGroupLabels = 136,
        
        /// <summary>
        /// An instruction to set group labels on endpoints.
        /// </summary>
        [EnumMember] SetGroupLabels = 137,

        /// <summary>
        /// ViewSkippedFiles (138) and SkipFiles (139) are consecutive. Removing either leaves a gap
        /// rather than renumbering the other, since both are explicit.
        /// </summary>
        [EnumMember] ViewSkippedFiles = 138,
        /// <summary>
        /// A member added here without a value would become 140, a duplicate of
        /// UpdateDisabledEndpoint.
        /// </summary>
        [EnumMember] SkipFiles = 139,

        /// <summary>
        /// This is the highest value in use. Give a new member an explicit number above 140 rather
        /// than reusing a gap, so integers already in use keep their meaning.
        /// </summary>
        [EnumMember] UpdateDisabledEndpoint = 140,

        /// <summary>
        /// Named by the instruction verification provider as the two types accepted without a
        /// signature; their numbers are not known from the portal, so these take the next free ones.
        /// </summary>
        [EnumMember] RestoreFile = 141,
        [EnumMember] ExportSystemState = 142,
        // Appended for the MSP client (294), which names them.
        [EnumMember] Unknown = 143,
        [EnumMember] OffsiteCopyJob = 144,
        [EnumMember] OffsiteRestoreJob = 145,
        [EnumMember] RestoreJob = 146,
        [EnumMember] SeedToDiskJob = 147,
        [EnumMember] DriveList = 148,
        [EnumMember] ClearData = 149,
        [EnumMember] RefreshSplaKey = 150,
        [EnumMember] BackupPolicySetting = 151,
        [EnumMember] SetDefaultBackupLocationPools = 152,
        [EnumMember] SendStorageReport = 153,
        [EnumMember] BackupJob = 154
    }
}
