/*
 * Immutable progress snapshot holding a state plus current and maximum counts.
 */
namespace Lannoto.Providers.Replication.Data
{
    public struct ReplicationProgress
    {
        public readonly ReplicationProgressState State;
        public readonly long Max;
        public readonly long Current;

        /// <summary>
        /// Uses double division: Current 50 and Max 200 give 0.25, and a Max of 0 yields NaN or
        /// infinity instead of throwing.
        /// </summary>
        public double Progress => (double)Current / Max;

        public ReplicationProgress(long max, long current, ReplicationProgressState state)
        {
            Max = max;
            Current = current;
            State = state;
        }
    }
}
