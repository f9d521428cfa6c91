/*
 * Event data that says whether the primary backup location is concerned.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class SfsEventArgs
    {
        public bool IsPrimaryBackupLocation { get; set; }
    }
}
