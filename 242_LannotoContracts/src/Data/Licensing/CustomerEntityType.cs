namespace Lannoto.Contracts.Data.Licensing
{
    /// <summary>
    /// Unknown = 0 is the unset value.
    /// </summary>
    public enum CustomerEntityType
    {
        Unknown,
        Lannoto,
        Hornet
    }
}
