using System;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    /// <summary>
    /// Used to signify that a particular deduplication store is in a corrupted state that it should be repaired before
    /// any restore operation, so that no ancestor state is treated (i.e. it needs a back-up or restart the full
    /// snowball process)
    /// </summary>
    public class CorruptedStateException : Exception
    {
        public CorruptedStateException(string message) : base(message)
        {
        }
    }
}
