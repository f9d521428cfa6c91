namespace AsyncClient.DataTypes.Enums
{
    /// <summary>
    /// How a node's entries are listed: no mode given (a mailbox) or as a tree.
    /// </summary>
    public enum ListMode
    {
        None,
        ModeTree
    }
}
