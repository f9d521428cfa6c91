/*
 * Row shape for the files table, with one row per file: the container is the partition key and the
 * file name is the row key.
 */
namespace RenvaNor.Providers.Azure.Data
{
    using System;

    using Microsoft.Azure.Cosmos.Table;

    public class FileEntity : TableEntity
    {
        /// <summary>
        /// The parameterless constructor lets the table client build rows when it reads query
        /// results.
        /// </summary>
        public FileEntity()
        {

        }

        public FileEntity(string containerName, string filename)
        {
            PartitionKey = containerName;
            RowKey = filename;
        }

        public string Checksum { get; set; }

        public DateTime? VersionTimestamp { get; set; }

        public int Category { get; set; }

        public string CustomerId { get; set; }

        public string ClusterId { get; set; }

        public string VirtualMachineSystemId { get; set; }
    }
}
