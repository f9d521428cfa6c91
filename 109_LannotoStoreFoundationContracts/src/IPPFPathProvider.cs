/*
 * Maps a PPF id to the folder holding that PPF.
 */
namespace Lannoto.Store.Foundation.Contracts
{
    public interface IPPFPathProvider
    {
        string GetPPFFolder(int ppfId);
    }
}
