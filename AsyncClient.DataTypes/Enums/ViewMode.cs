namespace AsyncClient.DataTypes.Enums
{
    /// <summary>
    /// Views of an item's data; a data description's TypeView ORs together the views it holds.
    /// </summary>
    public enum ViewMode
    {
        None = 0,
        PlainText = 1,
        Html = 2,
        Rtf = 4,
        Attachments = 8,
        Table = 16
    }
}
