/*
 * Carries a memory limit in bytes as one Int64. The constructor rejects anything under 64 MiB, but
 * Receive overwrites the value without that check.
 */
using System;
using System.IO;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class SetMaximumMemoryTransmission : ITransmission
    {
        public long MaximumMemory { get; private set; }

        public SetMaximumMemoryTransmission(long memory)
        {
            // 64 × 1024 × 1024 = 67,108,864 bytes. There is no parameterless constructor, so a
            // receiver must also pass at least this value before calling Receive.
            long minAssignableMemory = 64 * 1024 * 1024;


            if (memory < minAssignableMemory)
            {
                throw new Exception("assigned memory cannot be smaller than 64MiB");
            }

            MaximumMemory = memory;
        }

        public void Send(BinaryWriter writer)
        {
            writer.Write(MaximumMemory);
        }

        public void Receive(BinaryReader reader)
        {
            MaximumMemory = reader.ReadInt64();
        }

        public ushort GetCheckSum()
        {
            var maximumMemoryBytes = BitConverter.GetBytes(MaximumMemory);
            return MessageTransmission.GetHash(maximumMemoryBytes);
        }
    }
}
