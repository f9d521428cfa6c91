namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Enumeration of the different realm resources
    /// </summary>
    public enum RealmResource
    {
        //Used at ILayout
        InfoContainer,
        /// <summary>
        /// Storage resources a realm is made of.
        /// </summary>
        DataContainer,
        FilesTable,
        EntityMapTable
    }
}
