/*
 * Event arguments carrying the current throughput limit and the new one being applied, both in
 * bytes per second.
 */
using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class ThrottleEventArgs : EventArgs
    {
        public readonly int CurrentBytesPerSecond;
        public readonly int NewBytesPerSecond;

        public ThrottleEventArgs(int currentBytesPerSecond, int newBytesPerSecond)
        {
            CurrentBytesPerSecond = currentBytesPerSecond;
            NewBytesPerSecond = newBytesPerSecond;
        }
    }
}
