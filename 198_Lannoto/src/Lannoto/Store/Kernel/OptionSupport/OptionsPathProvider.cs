using System;
using System.IO;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Kernel.OptionSupport
{
    /// <summary>
    /// Keeps each options set as one file "&lt;name&gt;.altj" in the options folder.
    /// </summary>
    public class OptionsPathProvider : IOptionsPathProvider
    {
        public const string Extension = ".altj";

        private readonly string optionsFolder;

        public OptionsPathProvider(string optionsFolder)
        {
            this.optionsFolder = optionsFolder ?? throw new ArgumentNullException(nameof(optionsFolder));
        }

        public string GetOptionsPath(Type optionsType, string optionsName)
        {
            return Path.Combine(optionsFolder, optionsName + Extension);
        }
    }
}
