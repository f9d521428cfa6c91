/*
 * Lists the states a file can be in. Members take the implicit values 0 through 6.
 */
namespace Lannoto.Store.Foundation.Contracts.FileDetails
{
    public enum FileState
    {
        NewAndUnTracked,
        ExistingFile,
        NewAndTracked,
        NonExistent,
        BackupLocation,
        Compressed,
        Proposed
    }
}
