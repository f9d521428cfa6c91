namespace Lannoto.Common.Database.Contract.Enums
{
    /// <summary>
    /// How a compared value is treated. Values are always bound as parameters, so AddQuotations,
    /// ColumnToValue, CaseSensitive and Ignore all compare with SQLite's default collation;
    /// CaseInsensitive adds COLLATE NOCASE and NoValue compares against nothing (IS NULL).
    /// </summary>
    public enum ComparisonMode
    {
        AddQuotations,
        ColumnToValue,
        NoValue,
        Ignore,
        CaseSensitive,
        CaseInsensitive
    }
}
