using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// What the client sends. It carries names for the source and primary locations but not for
    /// offsite, while sizes are given for all three. Every member is a public field that may be
    /// null after deserialization.
    /// </summary>
    [DataContract]
    public class ClientDataTransferDescriptor
    {
        /// <summary>
        /// All the names of the files in source
        /// </summary>
        [DataMember]
        public DataTransferProperties.FileNames.SourceFiles SourceFiles;

        /// <summary>
        /// All the names of the files in the primary backup location
        /// </summary>
        [DataMember]
        public DataTransferProperties.FileNames.PrimaryFiles PrimaryFiles;

        /// <summary>
        /// All the sizes of the files in the source
        /// </summary>
        [DataMember]
        public DataTransferProperties.FileSizes.SourceFiles SourceSizes;

        /// <summary>
        /// All the sizes of the primary backup files
        /// </summary>
        [DataMember]
        public DataTransferProperties.FileSizes.PrimaryFiles PrimarySizes;

        /// <summary>
        /// All the sizes of the files at offsite level
        /// </summary>
        [DataMember]
        public DataTransferProperties.FileSizes.OffsiteFiles OffsiteSizes;

        /// <summary>
        /// All the treatments
        /// </summary>
        [DataMember]
        public DataTransferProperties.Treatments Treatments;

        /// <summary>
        /// All the timestamps
        /// </summary>
        [DataMember]
        public DataTransferProperties.Timestamps Timestamps;

        /// <summary>
        /// All the options
        /// </summary>
        [DataMember]
        public DataTransferProperties.Options Options;

        /// <summary>
        /// All the details
        /// </summary>
        [DataMember]
        public DataTransferProperties.Details Details;
    }

    /// <summary>
    /// The offsite-only view held by the server. It shares the Treatments, Timestamps, Options and
    /// Details types with the client descriptor.
    /// </summary>
    [DataContract]
    public class ServerDataTransferDescriptor
    {
        /// <summary>
        /// All the names of the files at Offsite level
        /// </summary>
        [DataMember]
        public DataTransferProperties.FileNames.OffsiteFiles OffsiteFiles;

        /// <summary>
        /// All the sizes of the files at offsite level
        /// </summary>
        [DataMember]
        public DataTransferProperties.FileSizes.OffsiteFiles OffsiteSizes;

        /// <summary>
        /// All the treatments
        /// </summary>
        [DataMember]
        public DataTransferProperties.Treatments Treatments;

        /// <summary>
        /// All the timestamps
        /// </summary>
        [DataMember]
        public DataTransferProperties.Timestamps Timestamps;

        /// <summary>
        /// All the options
        /// </summary>
        [DataMember]
        public DataTransferProperties.Options Options;

        /// <summary>
        /// All the details
        /// </summary>
        [DataMember]
        public DataTransferProperties.Details Details;
    }
}
