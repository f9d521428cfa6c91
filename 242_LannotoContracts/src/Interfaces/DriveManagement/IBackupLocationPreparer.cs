using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.DriveManagement
{
    // Needs to be explicitly implemented for each adapter.
    // A single instance should handle only the case where it is implemented for.
    // The Host Management Worker is responsible for selecting which is used.
    // Note that if any pre-requisites are needed, the implementer should handle them in its own code.
    public interface IBackupLocationPreparer
    {
        /// <summary>
        /// Gets the location ready for use, including any steps it needs first.
        /// </summary>
        void Prepare(BackupLocation backupLocation);
    }
}
