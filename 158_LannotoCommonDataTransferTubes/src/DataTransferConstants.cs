/*
 * Shared sizes and timeouts for the data-transfer tubes.
 */
using System;

namespace Lannoto.Common.DataTransfer.Tubes
{
    public class DataTransferConstants
    {
        public static readonly TimeSpan DedupGetBlockTimeout = TimeSpan.FromHours(12);
        /// <summary>
        /// Static and writable. It is at most 4, and fewer on machines with fewer processors.
        /// </summary>
        public static int DegreeOfParallelism = Math.Min(Environment.ProcessorCount, 4);

        /// <summary>
        /// 2 MiB, that is 2,097,152 bytes.
        /// </summary>
        public const int DedupBufferSize = 2 * 1024 * 1024;

        public const int DedupExpressFooterSize = 256;

        /// <summary>
        /// 7,200,000 ms is two hours.
        /// </summary>
        public const int DedupCloseTubeWaitMillis = 7200000;
    }
}
