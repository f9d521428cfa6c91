namespace Lannoto.Store.Contracts.Data.Enums
{
    /// <summary>
    /// Query order enum
    /// </summary>
    public enum Order
    {
        /// <summary>
        /// Sort direction for queries.
        /// </summary>
        Ascending,
        Descending
    }
}
