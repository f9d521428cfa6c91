/*
 * Outcome of a file-level restore mount; AlreadyMounted is kept separate from Fail.
 */
namespace Lannoto.Contracts.Data.FileLevelRestore
{
    public enum FileLevelRestoreMountResult
    {
        Success,
        Fail,
        AlreadyMounted
    }
}
