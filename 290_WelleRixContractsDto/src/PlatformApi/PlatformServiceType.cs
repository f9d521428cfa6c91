/*
 * Kinds of platform service, pinned to numbers 0 to 9, so reordering the members leaves their
 * values unchanged.
 */
namespace WelleRix.Contracts.Dto.PlatformApi
{
    public enum PlatformServiceType
    {
        Platform = 0,
        Authentication = 1,
        VmBackup = 2,
        OffsiteBackupServer = 3,
        PhysicalServerBackup = 4,
        TotalBackup = 5,
        PermissionManager = 6,
        EndpointBackup = 7,
        SignalerTcp = 8,
        VellaRel = 9
    }
}
