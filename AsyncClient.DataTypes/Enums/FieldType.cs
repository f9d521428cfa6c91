namespace AsyncClient.DataTypes.Enums
{
    /// <summary>
    /// How a column's value is shown: as an icon (binary) or as browsable text.
    /// </summary>
    public enum FieldType
    {
        INPUT_MASK_BINARY,
        INPUT_MASK_BROWSER
    }
}
