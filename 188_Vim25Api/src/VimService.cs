/*
 * Declares part of the VimService class, a SOAP client proxy derived from the Web Services
 * Enhancements WebServicesClientProtocol base class, and this part adds only public events. Each
 * event is typed by its own CompletedEventHandler delegate, so a handler's signature must match
 * that delegate exactly. Other partial declarations of VimService merge with these members into
 * one type when compiled. Each event is a field-like event with its own private backing delegate,
 * so the events hold no shared state and have no required order of subscription.
 */
namespace Vim25Api {
    using Microsoft.Web.Services3;
    using System.Web.Services;
    using System.Xml.Serialization;
    
    
    public partial class VimService : Microsoft.Web.Services3.WebServicesClientProtocol {
        
        /// <summary>
        /// The compiler backs this event with a private delegate field that stays null until a
        /// handler is added. Code outside VimService can only use += and -= on it, and only code
        /// inside the class can raise it.
        /// </summary>
        public event QueryPathSelectionPolicyOptionsCompletedEventHandler QueryPathSelectionPolicyOptionsCompleted;
        
        public event QueryStorageArrayTypePolicyOptionsCompletedEventHandler QueryStorageArrayTypePolicyOptionsCompleted;
        
        public event UpdateScsiLunDisplayNameCompletedEventHandler UpdateScsiLunDisplayNameCompleted;
        
        public event DetachScsiLunCompletedEventHandler DetachScsiLunCompleted;
        
        /// <summary>
        /// DetachScsiLunEx_TaskCompleted is a separate event from DetachScsiLunCompleted, so a
        /// handler on one receives nothing raised through the other. The AttachScsiLun pair below
        /// is split the same way.
        /// </summary>
        public event DetachScsiLunEx_TaskCompletedEventHandler DetachScsiLunEx_TaskCompleted;
        
        public event DeleteScsiLunStateCompletedEventHandler DeleteScsiLunStateCompleted;
        
        public event AttachScsiLunCompletedEventHandler AttachScsiLunCompleted;
        
        public event AttachScsiLunEx_TaskCompletedEventHandler AttachScsiLunEx_TaskCompleted;
        
        public event RefreshStorageSystemCompletedEventHandler RefreshStorageSystemCompleted;
        
        public event DiscoverFcoeHbasCompletedEventHandler DiscoverFcoeHbasCompleted;
        
        public event MarkForRemovalCompletedEventHandler MarkForRemovalCompleted;
        
        /// <summary>
        /// Each Vffs event from here to RescanVffsCompleted has its own delegate type. One method
        /// can be added to several of them only if its signature fits every one of those delegates.
        /// </summary>
        public event FormatVffsCompletedEventHandler FormatVffsCompleted;
        
        public event ExtendVffsCompletedEventHandler ExtendVffsCompleted;
        
        public event DestroyVffsCompletedEventHandler DestroyVffsCompleted;
        
        public event MountVffsVolumeCompletedEventHandler MountVffsVolumeCompleted;
        
        public event UnmountVffsVolumeCompletedEventHandler UnmountVffsVolumeCompleted;
        
        public event DeleteVffsVolumeStateCompletedEventHandler DeleteVffsVolumeStateCompleted;
        
        public event RescanVffsCompletedEventHandler RescanVffsCompleted;
        
        public event QueryAvailableSsdsCompletedEventHandler QueryAvailableSsdsCompleted;
        
        /// <summary>
        /// Adding the same handler twice to an event such as this one makes it run twice on each
        /// raise. One -= removes only the last copy that was added.
        /// </summary>
        public event SetNFSUserCompletedEventHandler SetNFSUserCompleted;
        
        public event ChangeNFSUserPasswordCompletedEventHandler ChangeNFSUserPasswordCompleted;
        
        public event QueryNFSUserCompletedEventHandler QueryNFSUserCompleted;
        
        public event ClearNFSUserCompletedEventHandler ClearNFSUserCompleted;
        
        /// <summary>
        /// A multicast event runs its handlers one after another, in the order they were added. If
        /// one handler throws, the handlers added after it do not run for that raise.
        /// </summary>
        public event TurnDiskLocatorLedOn_TaskCompletedEventHandler TurnDiskLocatorLedOn_TaskCompleted;
        
        public event TurnDiskLocatorLedOff_TaskCompletedEventHandler TurnDiskLocatorLedOff_TaskCompleted;
        
        public event MarkAsSsd_TaskCompletedEventHandler MarkAsSsd_TaskCompleted;
        
        public event MarkAsNonSsd_TaskCompletedEventHandler MarkAsNonSsd_TaskCompleted;
        
        public event MarkAsLocal_TaskCompletedEventHandler MarkAsLocal_TaskCompleted;
        
        public event MarkAsNonLocal_TaskCompletedEventHandler MarkAsNonLocal_TaskCompleted;
        
        public event ConfigureVFlashResourceEx_TaskCompletedEventHandler ConfigureVFlashResourceEx_TaskCompleted;
        
        public event HostConfigureVFlashResourceCompletedEventHandler HostConfigureVFlashResourceCompleted;
        
        public event HostRemoveVFlashResourceCompletedEventHandler HostRemoveVFlashResourceCompleted;
        
        public event HostConfigVFlashCacheCompletedEventHandler HostConfigVFlashCacheCompleted;
        
        public event HostGetVFlashModuleDefaultConfigCompletedEventHandler HostGetVFlashModuleDefaultConfigCompleted;
        
        public event UpdateIpConfigCompletedEventHandler UpdateIpConfigCompleted;
        
        public event SelectVnicCompletedEventHandler SelectVnicCompleted;
        
        public event DeselectVnicCompletedEventHandler DeselectVnicCompleted;
        
        public event QueryNetConfigCompletedEventHandler QueryNetConfigCompleted;
        
        public event SelectVnicForNicTypeCompletedEventHandler SelectVnicForNicTypeCompleted;
        
        public event DeselectVnicForNicTypeCompletedEventHandler DeselectVnicForNicTypeCompleted;
        
        /// <summary>
        /// These events are public and have no custom add or remove accessors. Any code holding a
        /// VimService instance can subscribe or unsubscribe, and the compiler-generated accessors
        /// update the backing field in a thread-safe way.
        /// </summary>
        public event QueryCmmdsCompletedEventHandler QueryCmmdsCompleted;
        
        public event QueryPhysicalVsanDisksCompletedEventHandler QueryPhysicalVsanDisksCompleted;
        
        public event QueryVsanObjectsCompletedEventHandler QueryVsanObjectsCompleted;
        
        public event QueryObjectsOnPhysicalVsanDiskCompletedEventHandler QueryObjectsOnPhysicalVsanDiskCompleted;
        
        public event AbdicateDomOwnershipCompletedEventHandler AbdicateDomOwnershipCompleted;
        
        public event QueryVsanStatisticsCompletedEventHandler QueryVsanStatisticsCompleted;
        
        public event ReconfigureDomObjectCompletedEventHandler ReconfigureDomObjectCompleted;
        
        public event QuerySyncingVsanObjectsCompletedEventHandler QuerySyncingVsanObjectsCompleted;
        
        public event RunVsanPhysicalDiskDiagnosticsCompletedEventHandler RunVsanPhysicalDiskDiagnosticsCompleted;
        
        public event GetVsanObjExtAttrsCompletedEventHandler GetVsanObjExtAttrsCompleted;
        
        public event ReconfigurationSatisfiableCompletedEventHandler ReconfigurationSatisfiableCompleted;
        
        public event CanProvisionObjectsCompletedEventHandler CanProvisionObjectsCompleted;
        
        public event DeleteVsanObjectsCompletedEventHandler DeleteVsanObjectsCompleted;
        
        public event UpgradeVsanObjectsCompletedEventHandler UpgradeVsanObjectsCompleted;
        
        public event QueryVsanObjectUuidsByFilterCompletedEventHandler QueryVsanObjectUuidsByFilterCompleted;
        
        public event QueryDisksForVsanCompletedEventHandler QueryDisksForVsanCompleted;
        
        /// <summary>
        /// The event's delegate list keeps a reference to each subscriber for as long as the
        /// VimService instance lives. A handler on a long-lived proxy therefore keeps its target
        /// object from being collected until it is removed with -=.
        /// </summary>
        public event AddDisks_TaskCompletedEventHandler AddDisks_TaskCompleted;
        
        public event InitializeDisks_TaskCompletedEventHandler InitializeDisks_TaskCompleted;
        
        public event RemoveDisk_TaskCompletedEventHandler RemoveDisk_TaskCompleted;
        
        public event RemoveDiskMapping_TaskCompletedEventHandler RemoveDiskMapping_TaskCompleted;
        
        public event UnmountDiskMapping_TaskCompletedEventHandler UnmountDiskMapping_TaskCompleted;
        
        public event UpdateVsan_TaskCompletedEventHandler UpdateVsan_TaskCompleted;
        
        public event QueryHostStatusCompletedEventHandler QueryHostStatusCompleted;
        
        public event EvacuateVsanNode_TaskCompletedEventHandler EvacuateVsanNode_TaskCompleted;
        
        public event RecommissionVsanNode_TaskCompletedEventHandler RecommissionVsanNode_TaskCompleted;
        
        /// <summary>
        /// QueryOptionsCompleted and UpdateOptionsCompleted are distinct events, so code that needs
        /// both must add a handler to each.
        /// </summary>
        public event QueryOptionsCompletedEventHandler QueryOptionsCompleted;
        
        public event UpdateOptionsCompletedEventHandler UpdateOptionsCompleted;
        
        public event CheckCompliance_TaskCompletedEventHandler CheckCompliance_TaskCompleted;
        
        public event QueryComplianceStatusCompletedEventHandler QueryComplianceStatusCompleted;
        
        public event ClearComplianceStatusCompletedEventHandler ClearComplianceStatusCompleted;
        
        /// <summary>
        /// Like the events above, this one has no handler until one is added. Removing a handler
        /// that was never added leaves the list unchanged and raises no error.
        /// </summary>
        public event QueryExpressionMetadataCompletedEventHandler QueryExpressionMetadataCompleted;
    }
}
