/*
 * Persists a typed options instance; T must implement IOptions.
 */
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IOptionsSaver
    {
        void SaveOptions<T>(T options) where T : IOptions;
    }
}
