/*
 * A temporary folder that stays until Delete is called explicitly.
 */
namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    public interface IPersistentTemporaryFolderProvider
    {
        string FolderPath { get; }

        void Delete();
    }
}
