/*
 * Loads a typed options instance; T must implement IOptions.
 */
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IOptionsLoader
    {
        T LoadOptions<T>() where T : IOptions;
    }
}
