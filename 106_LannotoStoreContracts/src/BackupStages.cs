/*
 * Stages of a backup; after SecondaryTransferMapping = 1 the members count up by one, so Clearup
 * is 9 and Unknown stays 0.
 */
namespace Lannoto.Store.Contracts
{
    public enum BackupStages
    {
        Unknown = 0,
        SecondaryTransferMapping = 1,
        SecondaryTransferMappingFinished,
        SecondaryTransferBlocks,
        SecondaryTransferBlocksFinished,
        Reader,
        Writer,
        Transfer,
        DataComplete,
        Clearup
    }
}
