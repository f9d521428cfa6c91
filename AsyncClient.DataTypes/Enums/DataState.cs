namespace AsyncClient.DataTypes.Enums
{
    public enum DataState
    {
        Normal
    }
}
