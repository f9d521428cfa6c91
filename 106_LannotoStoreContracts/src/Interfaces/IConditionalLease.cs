/*
 * A lease with an extra SetSuccessful call to mark the leased work successful.
 */
using Lannoto.Common.Tracing.Factories;

namespace Lannoto.Store.Contracts.Interfaces
{
    public interface IConditionalLease<T> : ILease<T>
    {
        void SetSuccessful();
    }
}
