// Stands in for FluentCommandLineParser (Fclp): the outcome of a parse.
using System.Collections.Generic;

namespace Fclp
{
    /// <summary>
    /// The outcome of <see cref="FluentCommandLineParser{TBuildType}.Parse"/>.
    /// </summary>
    public interface ICommandLineParserResult
    {
        /// <summary>True when one or more options could not be parsed or a required one was missing.</summary>
        bool HasErrors { get; }

        /// <summary>The errors, one line each; empty when there are none.</summary>
        string ErrorText { get; }

        /// <summary>True when a help argument was given; the help callback has then run and nothing else was parsed.</summary>
        bool HelpCalled { get; }

        /// <summary>True when no arguments were given.</summary>
        bool EmptyArgs { get; }

        /// <summary>Options given on the command line that no setup matches: key (without prefix) and value.</summary>
        IEnumerable<KeyValuePair<string, string>> AdditionalOptionsFound { get; }
    }
}
