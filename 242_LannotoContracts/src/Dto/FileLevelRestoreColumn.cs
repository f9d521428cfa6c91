/*
 * Names the Name, Size and LastModified columns of a file-level restore listing.
 */
namespace Lannoto.Contracts.Dto
{
    public enum FileLevelRestoreColumn
    {
        Name,
        Size,
        LastModified
    }
}
