/*
 * Node kinds Root and Folder, with Unknown as the zero default.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public enum NodeType
    {
        Unknown = 0,
        Root,
        Folder
    }
}
