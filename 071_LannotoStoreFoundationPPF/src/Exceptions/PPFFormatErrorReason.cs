/*
 * Lists the reasons a PPF format error can give, covering page numbering and type, payload and
 * segment sizes, frame usage and mapping, circular page references, page groups and header
 * corruption.
 */
namespace Lannoto.Store.Foundation.PPF.Exceptions
{
    public enum PPFFormatErrorReason
    {
        UnexpectedFreeFrame,
        InvalidPageNumber,
        PageNumberMismatch,
        FirstPageNumberMismatch,
        PageTypeMismatch,
        UnexpectedPayloadSize,
        PageHeaderCorrupted,
        UnexpectedSegmentSize,
        UnexpectedPageToFrameMap,
        UnexpectedUsedFrame,
        CircularPageReferences,
        PageGroupError,
        PPFHeaderCorruption,
    }
}
