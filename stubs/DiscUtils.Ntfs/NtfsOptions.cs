// Stands in for DiscUtils.Ntfs.dll: the options of an NTFS file system.
namespace DiscUtils.Ntfs
{
    public sealed class NtfsOptions : DiscFileSystemOptions
    {
        public bool HideHiddenFiles { get; set; } = true;

        public bool HideSystemFiles { get; set; } = true;
    }
}
