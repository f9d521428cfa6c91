/*
 * Declares creation of a bitmap path provider for a base folder and its matching Release call.
 */
namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface IVolumeBitmapPathProviderFactory
    {
        IVolumeBitmapPathProvider CreateVolumeBitmapPathProvider(string baseFolder);

        void Release(IVolumeBitmapPathProvider provider);
    }
}
