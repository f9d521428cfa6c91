/*
 * Generic wrapper that attaches a caller-chosen tag of type T to a shared Job; the constructor
 * sets both, and both stay mutable.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.Jobs
{
    public class TaggedJob<T>
    {
        public TaggedJob(Vmb.SharedContracts.Data.Jobs.Job job, T tag)
        {
            Job = job;
            Tag = tag;
        }

        public Vmb.SharedContracts.Data.Jobs.Job Job { get; set; }
        public T Tag { get; set; }
    }
}
