namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Describes a node of the mail store; nothing reads its fields through NodeInfoStruct yet.
    /// </summary>
    public struct ObjectInfo
    {
    }
}
