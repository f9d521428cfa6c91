/*
 * Contract that creates a new page store or opens an existing one, read-write or read-only.
 */
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.PPF.Contracts
{
    public interface IPPFFactory
    {
        PageStore CreateNew(int id, int frameSize = 65536);
        PageStore Open(int id, bool forOptimization);
        PageStore OpenReadOnly(int id);
    }
}
