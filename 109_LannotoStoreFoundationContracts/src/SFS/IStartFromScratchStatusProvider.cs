/*
 * One parameterless void check; any outcome surfaces only through side effects or exceptions.
 */
namespace Lannoto.Store.Foundation.Contracts.SFS
{
    public interface IStartFromScratchStatusProvider
    {
        void CheckStartFromScratch();
    }
}
