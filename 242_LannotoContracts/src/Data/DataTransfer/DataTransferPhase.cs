/*
 * Names each phase a data transfer reports. These range from preparing, copying and restoring
 * files through scans, deltas, rebuilds and their offsite variants to finalizing and verifying.
 * The V6 transfer phases follow.
 */
namespace Lannoto.Contracts.Data.DataTransfer
{
    public enum DataTransferPhase
    {
        /// <summary>
        /// Members have no explicit values and are numbered by position from 0. Inserting a member
        /// in the middle shifts the number of every member after it.
        /// </summary>
        PreparingFile,
        WorkingFile,
        SimpleCopy,
        SimpleRestore,
        SimpleCopyOffsite,
        SimpleRestoreOffsite,
        FullDelta,
        FullDeltaOffsite,
        Scanning,
        Delta,
        Rebuilding,
        DeltaCbt,
        RebuildingCbt,
        TransferringFile,
        RestoringFile,
        RestoringFileOffsite,
        FinalizingFile,
        VerifyingFile,
        ProcessingFile,
        // Phases of the V6 data transfer process logic (Lannoto.Providers.V6DT), reported
        // by its local, client and server sides.
        BaselineTransfer,
        BlockAnalysis,
        Complete,
        CompletionTransfer,
        CreatingActiveAreasDb,
        CreatingActiveAreasDbPhaseInform,
        DataRestore,
        EndingFile,
        ExecutingDeltaCalculation,
        ExecutingDeltaMerge,
        ExecutingOffsiteDataTransfer,
        ExecutingOnActiveDataTransfer,
        ExecutingOnsiteDataTransfer,
        Finalised,
        IncrementalDelta,
        Initialising,
        PipeFull,
        PipeFullDataSeed,
        PipeSkipDataSendOrig,
        PostProcessor,
        Preparation,
        SandboxActions,
        Setup,
        StartingUp,
        Transfer,
        TupPhase1,
        TupPhase4,
    }
}
