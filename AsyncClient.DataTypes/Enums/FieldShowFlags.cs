namespace AsyncClient.DataTypes.Enums
{
    /// <summary>
    /// Where a column takes part: ordering, the preview, and change detection.
    /// </summary>
    public enum FieldShowFlags
    {
        FFLAG_ORDER = 1,
        FFLAG_PREVIEW = 2,
        FFLAG_CHG = 4
    }
}
