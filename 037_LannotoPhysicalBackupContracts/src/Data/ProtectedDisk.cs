/*
 * A SystemDisk plus a protection flag, which starts false after the base defaults are applied.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class ProtectedDisk : SystemDisk
    {
        public ProtectedDisk()
            : base()
        {
            IsProtected = false;
        }

        public bool IsProtected { get; set; }
    }
}
