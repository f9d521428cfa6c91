namespace Lannoto.Providers.Deduplication.Stores.RecordBased {
    using System.IO;

    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;

    using Lannoto.Providers.Deduplication.Providers;
    using Lannoto.Providers.Deduplication.Utils;

    /// <summary>
    /// Payload of a record.
    /// It contains data and may be external data.
    ///
    /// For most FileCategories, no external data are used. A record of that category contains no file path
    /// and the payload is the object needed for the tracking of that category.
    ///
    /// For some categories, the filepath fileid or filename is part of the payload. (Categories like DataChunk or
    /// Mapping or Lifetime
    /// </summary>
    public interface IPayload {
        string Summary { get; }

        void WriteTo(BinaryWriter writer);

        /// <summary>
        /// fileFormatVersion lets old layouts be read; WriteTo takes no version.
        /// </summary>
        void ReadFrom(BinaryReader reader, int fileFormatVersion);

        string GetFilePath(RealmPathProvider pathProvider, Categories category);

        byte[] FetchFile(Categories category, RepositoryProvider repositoryProvider, Stream destination, EncryptionKey encKey, Telemetry telemetry = null);
    }
}
