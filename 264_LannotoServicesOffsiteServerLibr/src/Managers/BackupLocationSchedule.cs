/*
 * Pairs one backup location with a NextRun timestamp that carries its UTC offset, as a plain
 * mutable holder.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    public class BackupLocationSchedule
    {
        public BackupLocation BackupLocation { get; set; }
        public DateTimeOffset NextRun { get; set; }
    }
}
