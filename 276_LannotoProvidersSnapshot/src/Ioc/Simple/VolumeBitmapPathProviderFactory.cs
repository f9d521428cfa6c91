/*
 * Creates a new VolumeBitmapPathProvider for each requested base folder and keeps no reference to
 * it.
 */
namespace Lannoto.Providers.Snapshot.Ioc.Simple
{
    using Lannoto.Contracts.Interfaces.VSS;
    using Lannoto.Providers.Snapshot.Store;

    public class VolumeBitmapPathProviderFactory : IVolumeBitmapPathProviderFactory
    {
        #region IVolumeBitmapPathProviderFactory Members

        public IVolumeBitmapPathProvider CreateVolumeBitmapPathProvider(string baseFolder)
        {
            return new VolumeBitmapPathProvider(baseFolder);
        }

        /// <summary>
        /// Release has nothing to free, because the factory holds none of the providers it creates.
        /// </summary>
        public void Release(IVolumeBitmapPathProvider provider)
        {
            // Nothing to do
        }
        #endregion
    }
}
