/*
 * Declares a single reset operation that takes no arguments and returns no result.
 */
namespace Lannoto.Store.Foundation.Contracts.SFS
{
    public interface IResetHandler
    {
        void PerformReset();
    }
}
