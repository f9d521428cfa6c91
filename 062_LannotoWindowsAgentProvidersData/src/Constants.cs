/*
 * Fixed sizes, retry counts and thread counts for the transfer pipeline, plus three values copied
 * from the shared contracts constants.
 */
namespace Lannoto.WindowsAgent.Providers.DataTransfer
{
    using Contracts;

    internal class Constants
    {
        public const int IoRetries = 5;
        public const int QueueSize = 8;
        /// <summary>
        /// 2 × 1024 × 1024 bytes, so 2 MiB.
        /// </summary>
        public const int ReadBufferSize = 2097152;
        public const int ParallelThreads = 4;
        public const int ConcurrentWritesThreads = 16;

        public static int MinRabinBlockSize = Contracts.Constants.MinRabinBlockSize;
        public static int MaxRabinBlockSize = Contracts.Constants.MaxRabinBlockSize;
        public static int QueueTimeout = Contracts.Constants.QueueTimeout;
    }
}
