/*
 * Wire contract for one chunk of a file, exposing its bytes and a size value as public fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ConfigBackup
{
    [DataContract]
    public class GetFileChunkReturn
    {
        [DataMember] public byte[] Data;
        [DataMember] public long DataSize;
    }
}
