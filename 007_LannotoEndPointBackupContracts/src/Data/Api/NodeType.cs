/*
 * Node kinds, with Unknown as the default zero, then Root and Folder.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
    public enum NodeType
    {
        Unknown,
        Root,
        Folder
    }
}
