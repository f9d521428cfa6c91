/*
 * Carries one chunk of a downloaded mapping file. A CRC32 is computed when the chunk is built, so
 * the receiver can check the deserialized bytes through IsCRCValid.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Helpers;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationDownloadMappingFileChunkResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        /// <summary>
        /// Length must be positive, and data must be non-null and non-empty. Length is not compared
        /// with data.Length.
        /// </summary>
        public ReplicationDownloadMappingFileChunkResponse(int length, byte[] data)
        {
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length == 0)
            {
                throw new ArgumentException("data");
            }

            Length = length;
            Data = data;
            // The checksum covers the whole Data array with seed uint.MaxValue. IsCRCValid must
            // use the same range and seed to match.
            CRC = CRC32Builder.ComputeChecksum(Data, 0, Data.Length, uint.MaxValue);
        }
        
        public ReplicationDownloadMappingFileChunkResponse(Exception ex) : base(ex)
        {
        }

        public ReplicationDownloadMappingFileChunkResponse()
        {
            
        }

        [DataMember]
        public int Length { get; set; }

        [DataMember]
        public byte[] Data { get; set; }

        [DataMember]
        public UInt32 CRC { get; set; }

        /// <summary>
        /// Recomputes the checksum over the current Data. It is false when Data is null or when the
        /// bytes no longer match the stored CRC.
        /// </summary>
        public bool IsCRCValid { get { return Data != null && CRC == CRC32Builder.ComputeChecksum(Data, 0, Data.Length, uint.MaxValue); } }

        public override string ToString()
        {
            // Prints Length, the stored CRC value and the validity result; the data bytes
            // themselves are not printed.
            return string.Format("Length: {0} Data: {1} IsValid: {2}", Length, CRC, IsCRCValid);
        }
    }
}
