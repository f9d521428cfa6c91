/*
 * Buffer size for buffered streams, settable as well as readable.
 */
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IStreamOptions : IOptions
    {
        int BufferedStreamBufferSize { get; set; }
    }
}
