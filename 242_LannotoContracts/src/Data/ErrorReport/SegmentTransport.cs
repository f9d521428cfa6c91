/*
 * Pairs a byte array with a ReportStatus to implement ISegmentTransport, without data contract
 * attributes.
 */
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.ErrorReport;

namespace Lannoto.Contracts.Data.ErrorReport
{
    public class SegmentTransport : ISegmentTransport
    {
        public byte[] Bytes { get; set; }
        public ReportStatus Status { get; set; }
    }
}
