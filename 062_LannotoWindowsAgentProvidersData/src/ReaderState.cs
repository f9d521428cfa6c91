/*
 * Holds a stop event and an all-blocks-sent flag shared by backup units.
 */
using System.Threading;

namespace Lannoto.WindowsAgent.Providers.DataTransfer
{
    public class ReaderState
    {
        public ManualResetEventSlim StopReaderEvent { get; set; }
        public bool ReaderSentAllBlocks { get; set; }
    }
}
