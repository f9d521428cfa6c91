/*
 * Table row describing one stored file: the container name is the partition key and the file name
 * is the row key. It also holds a checksum, a version timestamp, a category, an encoded entity
 * identifier and Base64-encoded file metadata. Table serialization ignores Entity and
 * FileMetadata. They reach storage only through EncodedEntity and EncodedMetadata, whose getters
 * and setters convert in each direction.
 */
using System;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Microsoft.Azure.Cosmos.Table;

namespace Lannoto.Store.Foundation.Providers.Azure.Data
{
    /// <summary>
    ///     Azure Table entity that holds a file
    /// </summary>
    public class FileEntity : TableEntity
    {
        public FileEntity()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileEntity" /> class.
        /// </summary>
        /// <param name="filename">The filename.</param>
        public FileEntity(string containerName, string filename)
        {
            PartitionKey = containerName;
            RowKey = filename;
        }

       
        public string Checksum { get; set; }

        /// <summary>
        /// Stays null unless the file's payload carried a timestamp when the row was built.
        /// </summary>
        public DateTime? VersionTimestamp { get; set; }

        /// <summary>
        /// Holds the file category cast to int, as ToFileEntity sets it.
        /// </summary>
        public int Category { get; set; }

        public string EncodedEntity
        {
            get => Entity?.Encode();
            set
            {
                if (value == null)
                {
                    Entity = null;
                    return;
                }

                Entity = EntityIdentifier.DecodeFromProperties<EntityIdentifier>(value);
            }
        }

        /// <summary>
        /// The getter writes FileMetadata with a BinaryWriter into memory and Base64-encodes the
        /// bytes. The setter decodes and reads them back with FileMetadata.ReadFrom, so WriteTo and
        /// ReadFrom must stay byte-compatible. Null maps to null in both directions, and a string
        /// that is not valid Base64 makes Convert.FromBase64String throw FormatException.
        /// </summary>
        public string EncodedMetadata
        {
            get
            {
                if (FileMetadata == null) return null;

                using (var memStreamOut = new MemoryStream())
                using (var binaryWriter = new BinaryWriter(memStreamOut))
                {
                    FileMetadata.WriteTo(binaryWriter);
                    return Convert.ToBase64String(memStreamOut.ToArray());
                }
            }
            set
            {
                if (value == null)
                {
                    FileMetadata = null;
                    return;
                }

                using (var memStreamIn = new MemoryStream(Convert.FromBase64String(value)))
                using (var binaryReader = new BinaryReader(memStreamIn))
                {
                    FileMetadata = FileMetadata.ReadFrom(binaryReader);
                }
            }
        }

        [IgnoreProperty]
        public EntityIdentifier Entity { get; set; }

        [IgnoreProperty]
        public FileMetadata FileMetadata { get; set; }

        /// <summary>
        /// Lists the decoded Entity and FileMetadata rather than their encoded strings.
        /// </summary>
        public override string ToString()
        {
            return
                $"Entity: {Entity}, FileMetadata: {FileMetadata}, Checksum: {Checksum}, VersionTimestamp: {VersionTimestamp}, Category: {Category}";
        }
    }
}
