/*
 * Process-wide sizes, limits and names for the agent: byte units, I/O retry and queue settings,
 * the Rabin block size bounds, corruption thresholds and a free-space leeway. Members marked
 * static rather than const can be reassigned at run time, while the const ones are compiled into
 * their callers.
 */
using System;

namespace Lannoto.WindowsAgent.Contracts
{
    public static class Constants
    {
        public const int Kilobyte = 1024;
        public const int Megabyte = 1048576;
        public const int Gigabyte = 1073741824;

        public const int IoRetries = 5;
        /// <summary>
        /// Twelve hours in milliseconds is 43,200,000, which fits in an int.
        /// </summary>
        public static int QueueTimeout = (int) TimeSpan.FromHours(12).TotalMilliseconds;
        public const int QueueSize = 8;
        public const int ReadChunkSize = 2097152;
        
        /// <summary>
        /// These are 1.5 MB and 2 MB. DiskBackupInfo counts each change as at least the minimum.
        /// </summary>
        public static int MinRabinBlockSize = 1572864;
        public static int MaxRabinBlockSize = 2097152;

        public static string LogHorizontalLine = "****************************************************************************************************";
        
        public static int CorruptBlockThreshold = 512;
        public static int CorruptedChunksTreshold = 100;
        public static int CorruptFileThreshold = int.MaxValue;
        public const long FreeSpaceLeeway = 2147483648; // 2 GB

        public static readonly byte[] EncryptionPepper = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

        public const int EncryptionPasswordIterations = 100000;
        public const string CatalogueDbName = "FileCatalogue.altdb";
    }
}
