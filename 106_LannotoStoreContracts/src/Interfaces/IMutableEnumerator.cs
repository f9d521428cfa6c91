/*
 * Enumerator that can remove the current item and advance in one call.
 */
using System.Collections.Generic;

namespace Lannoto.Store.Contracts.Interfaces
{
    public interface IMutableEnumerator<T> : IEnumerator<T>
    {
        bool RemoveAndMoveNext();
    }
}
