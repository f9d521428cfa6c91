namespace AsyncClient.DataTypes.Enums
{
    /// <summary>
    /// What a node's count of sub-entries counts: nothing (a mailbox) or its folders.
    /// </summary>
    public enum SubView
    {
        None,
        Folders
    }
}
