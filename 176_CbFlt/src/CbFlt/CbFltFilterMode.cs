namespace CbFlt
{
    /// <summary>
    /// How InstallDriverEx registers the driver: as a legacy file system filter or as a filter
    /// manager minifilter (which takes the Altitude).
    /// </summary>
    public enum CbFltFilterMode
    {
        Normal = 0,
        FilterManager = 1
    }
}
