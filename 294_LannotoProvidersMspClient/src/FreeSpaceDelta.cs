namespace Lannoto.Providers.MspClient
{
    /// <summary>
    /// The last free-space reading of a backup location that a free-space alert was judged on.
    /// </summary>
    public class FreeSpaceDelta
    {
        public long Percentage { get; set; }

        public long FreeDriveSpace { get; set; }
    }
}
