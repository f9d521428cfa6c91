/*
 * Summarizes data verification in two flags: whether corruption was found and whether the last
 * scan failed.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class DataVerificationStatusBrief
    {
        [DataMember(Name = "corruptionDetected")]
        public bool CorruptionDetected { get; set; }

        [DataMember(Name = "lastScanFailed")]
        public bool LastScanFailed { get; set; }
    }
}
