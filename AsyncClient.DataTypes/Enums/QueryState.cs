namespace AsyncClient.DataTypes.Enums
{
    /// <summary>
    /// What an item callback asks of a listing in progress.
    /// </summary>
    public enum QueryState
    {
        Continue,
        Stop
    }
}
