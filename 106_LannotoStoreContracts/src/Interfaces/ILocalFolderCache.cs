namespace Lannoto.Store.Contracts.Interfaces
{
    /// <summary>
    /// Local cache for cloud storage media, where the cache resides locally.
    /// </summary>
    public interface ILocalFolderCache
    {
        /// <summary>
        /// Determine if we need to take a milestone (update database point-in-time)
        /// </summary>
        /// <returns><c>true</c> if we should take a milestone, otherwise <c>false</c></returns>
        bool IsMilestoneRequired();

        /// <summary>
        /// Save data in local storage cache for the entity
        /// </summary>
        /// <typeparam name="T">the type of the data to be saved</typeparam>
        /// <param name="data">the data to be saved</param>
        /// <param name="filename">the filename to save the data under</param>
        void SaveDataToEntityFolder<T>(T data, string filename);

        /// <summary>
        /// Load data from local storage cache for the entity
        /// </summary>
        /// <typeparam name="T">the type of the data to be loaded</typeparam>
        /// <param name="filename">the filename filename to load the data from</param>
        T LoadDataFromEntityFolder<T>(string filename);

        /// <summary>Delete the entity folder</summary>
        void DeleteEntityFolder();
    }
}
