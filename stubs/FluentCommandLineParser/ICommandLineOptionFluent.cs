// Stands in for FluentCommandLineParser (Fclp): the fluent setup of one option.
using System;

namespace Fclp
{
    /// <summary>
    /// First step of an option set up from a property: gives it its names.
    /// </summary>
    public interface ICommandLineOptionBuilderFluent<TProperty>
    {
        /// <summary>Names the option with a short name (used as <c>-x</c>) and a long name (used as <c>--name</c>).</summary>
        ICommandLineOptionFluent<TProperty> As(char shortOption, string longOption);

        /// <summary>Names the option with a short name only.</summary>
        ICommandLineOptionFluent<TProperty> As(char shortOption);

        /// <summary>Names the option with a long name only.</summary>
        ICommandLineOptionFluent<TProperty> As(string longOption);
    }

    /// <summary>
    /// Settings of one option.
    /// </summary>
    public interface ICommandLineOptionFluent<TProperty>
    {
        /// <summary>The option must be given, else the parse reports an error.</summary>
        ICommandLineOptionFluent<TProperty> Required();

        /// <summary>The value used when the option is not given.</summary>
        ICommandLineOptionFluent<TProperty> SetDefault(TProperty value);

        /// <summary>The text shown for the option in the help.</summary>
        ICommandLineOptionFluent<TProperty> WithDescription(string description);

        /// <summary>Called with the value after it is parsed (or with the default when the option is not given).</summary>
        ICommandLineOptionFluent<TProperty> Callback(Action<TProperty> callback);
    }

    /// <summary>
    /// Settings of the help option.
    /// </summary>
    public interface IHelpCommandLineOptionFluent
    {
        /// <summary>Called with the formatted help text when a help argument is given.</summary>
        IHelpCommandLineOptionFluent Callback(Action<string> callback);
    }
}
