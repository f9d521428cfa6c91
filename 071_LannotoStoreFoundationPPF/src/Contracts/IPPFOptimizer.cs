/*
 * Contract that decides whether a page store should be optimized, then optimizes or normalizes it.
 */
namespace Lannoto.Store.Foundation.PPF.Contracts
{
    public interface IPPFOptimizer
    {
        bool ShouldOptimize(PageStore pageStore);

        long Optimize();

        void Normalize(PageStore pageStore);
    }
}
