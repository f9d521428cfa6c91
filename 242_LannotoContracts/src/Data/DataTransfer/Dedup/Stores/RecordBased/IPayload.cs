/*
 * Contract for a record payload. WriteTo takes only the writer, while ReadFrom also receives a
 * file-format version, and GetFilePath resolves a path from a path provider and a category.
 */
using System.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    public interface IPayload
    {
        string Summary { get; }
        void WriteTo(BinaryWriter writer);
        void ReadFrom(BinaryReader reader, int fileFormatVersion);
        string GetFilePath(RealmPathProvider pathProvider, Categories category);
        byte SubCategory { get; }
    }
}
