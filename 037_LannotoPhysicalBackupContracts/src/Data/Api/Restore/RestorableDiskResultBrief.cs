/*
 * A volume's details plus an id and an original size, stored as public fields.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class RestorableDiskResultBrief : VolumeDetailsBrief
    {
        public string Id;

        public long OriginalSize;
    }
}
