/*
 * Carries a single flag, IsPrimaryBackupLocation, and does not derive from EventArgs.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class SfsEventArgs
    {
        public bool IsPrimaryBackupLocation { get; set; }
    }
}
