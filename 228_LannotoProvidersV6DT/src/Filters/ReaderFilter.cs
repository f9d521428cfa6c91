/*
 * Subclasses are the filters Filter treats as readers: CloseQueue sets AbandonReaderFilter, and
 * WorkerThread sleeps while ReaderPauseForWriteRetries stays true.
 */
using Lannoto.Providers.V6DT.Pipes;

namespace Lannoto.Providers.V6DT.Filters
{
    internal abstract class ReaderFilter : Filter
    {
        public bool AbandonReaderFilter;

        public bool ReaderPauseForWriteRetries;

        protected ReaderFilter(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
            : base(processDescriptor,pipeDescriptor)
        {
        }
    }
}
