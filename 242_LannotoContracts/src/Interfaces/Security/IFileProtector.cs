/*
 * Declares file protect and unprotect with an optional output path, typed serialize-and-protect
 * and unprotect-and-deserialize helpers, and a file hash returned as a string.
 */
namespace Lannoto.Contracts.Interfaces.Security
{
    public interface IFileProtector
    {
        void ProtectFile(string filePath, string newFilePath = "");
        void UnprotectFile(string filePath, string newFilePath = "");
        void SerializeAndProtect<T>(T entity, string filePath);
        T UnprotectAndDeserialize<T>(string filePath);
        string GetHashOfFile(string filePath);
    }
}
