using System;

namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Provides path mapping for options repository
    /// </summary>
    public interface IOptionsPathProvider
    {
        /// <summary>
        /// Returns the path where the the given option name's value for the given option type are stored
        /// </summary>
        string GetOptionsPath(Type optionsType, string optionsName);
    }
}
