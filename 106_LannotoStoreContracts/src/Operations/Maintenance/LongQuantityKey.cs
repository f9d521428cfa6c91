/*
 * Keys for the long-valued quantities stored per PPF through the IPPFMaintenanceMetrics indexer,
 * covering freed space, deleted blocks and pages, and capacity totals.
 */
namespace Lannoto.Store.Contracts.Operations.Maintenance
{
    public enum LongQuantityKey
    {
        SpaceFreedInternally,
        SpaceFreedOnDisk,
        Gen1BlocksDeleted,
        Gen2BlocksDeleted,
        TotalFreeSpace,
        TotalSpaceOnDisk,
        TotalNumBlocks,
        PagesDeleted,
        KeyCount,
        CarriedSpace,
        PotentialCapacity,
        DataSpace,
        IntegrityFilesSpace
    }
}
