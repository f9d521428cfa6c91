/*
 * Results of IAgentService.CreateDirectory, numbered 1 to 4, so zero matches no member.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public enum DirectoryOperationResults
    {
        CreatedSuccessfully = 1,
        FolderAlreadyExists = 2,
        InvalidFolderName = 3,
        Error = 4
    }
}
