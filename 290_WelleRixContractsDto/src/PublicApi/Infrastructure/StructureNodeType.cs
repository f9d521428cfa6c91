namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Enum defining the types where each on is defined by the browser for the user
    /// </summary>
    [DataContract]
    public enum StructureNodeType
    {
        /// <summary>
        /// Type defined when it's not defined
        /// </summary>
        [EnumMember] Unknown,

        /// <summary>
        /// Type defined when it's a VCenter virtual type
        /// </summary>
        [EnumMember] VCenter,

        /// <summary>
        /// Type defined when it's a folder type
        /// </summary>
        [EnumMember] Folder,

        /// <summary>
        /// Type defined when it's a datacenter type
        /// </summary>
        [EnumMember] Datacenter,

        /// <summary>
        /// Type defined when it's a cluster type
        /// </summary>
        [EnumMember] Cluster,

        /// <summary>
        /// Type defined when it's a host type
        /// </summary>
        [EnumMember] Host,

        /// <summary>
        /// Type defined when it's a virtual machine type
        /// </summary>
        [EnumMember] VirtualMachine,

        /// <summary>
        /// Type defined when it's a root infrastructure type
        /// </summary>
        [EnumMember] Infrastructure,

        /// <summary>
        /// Type defined when it's a root structure node type <see cref="IStructureNode"/>
        /// </summary>
        [EnumMember] Root,

        /// <summary>
        /// Type defined when it's a MSP type
        /// </summary>
        [EnumMember] Msp,

        /// <summary>
        /// Type defined when it's a customer type
        /// </summary>
        [EnumMember] Customer,

        /// <summary>
        /// Type defined when it's a agent type
        /// </summary>
        [EnumMember] Agent,

        /// <summary>
        /// Type defined when it's a distributor type
        /// </summary>
        [EnumMember] Distributor,
        
        /// <summary>
        /// Type defined when it's a restorable version type
        /// </summary>
        [EnumMember] BackupVersionGroup,
        
        /// <summary>
        /// Type defined when it's a offsite server type.
        /// </summary>
        [EnumMember] OffsiteServer,

        /// <summary>
        /// Type defined when it's a office365 domain type.
        /// </summary>
        [EnumMember] Office365Domain,

        /// <summary>
        /// Type defined when it's a office365 mailbox type.
        /// </summary>
        [EnumMember] Office365Mailbox,

        /// <summary>
        /// Type defined when it's a office365 mailbox folder type.
        /// </summary>
        [EnumMember] Office365MailboxFolder,

        /// <summary>
        /// Type defined when it's a office365 sharepoint site type.
        /// </summary>
        [EnumMember] Office365SharePointSite,

        /// <summary>
        /// Type defined when it's a office365 onedrive account type.
        /// </summary>
        [EnumMember] Office365OneDriveAccount,

        /// <summary>
        /// Type defined for internal use only.
        /// </summary>
        [EnumMember] InternalUse,

        /// <summary>
        /// Type defined for an MPM domain.
        /// </summary>
        [EnumMember] MpmDomain,

        /// <summary>
        /// Type defined for a site drive.
        /// </summary>
        [EnumMember] MpmSiteDrive,

        /// <summary>
        /// Type defined for a site drive folder.
        /// </summary>
        [EnumMember] MpmSiteDriveFolder,

        /// <summary>
        /// Type defined for a site drive item.
        /// </summary>
        [EnumMember] MpmSiteDriveItem,
        // A folder of a file system, which the offsite server library (264) names.
        [EnumMember] FileSystemDirectory = 25,
    }
}
