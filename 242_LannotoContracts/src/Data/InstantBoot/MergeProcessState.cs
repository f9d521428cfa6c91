/*
 * Stages of a merge, stored in a byte: idle, copying, merging, then finished or error.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    public enum MergeProcessState : byte
    {
        Idle,
        CopyingParent,
        MergingChanges,
        Finished,
        Error
    }
}
