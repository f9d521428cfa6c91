/*
 * Contract for building a replication logger file path from a machine's identifiers, host type,
 * timestamp and open mode.
 */
using Lannoto.Contracts.Data.Config;
using System;

namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    public interface IReplicationLoggerPathBuilder
    {
        string GetReplicationLoggerFilePath(string ID, string VmName, string VirtualMachineSystemId, HostType HostType, DateTime timestamp, string openMode);
    }
}
