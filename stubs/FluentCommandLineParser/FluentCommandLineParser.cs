// Stands in for FluentCommandLineParser (Fclp): a parser that builds an object of TBuildType from the arguments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Fclp
{
    /// <summary>
    /// Parses <c>[-|--|/]name[=|:| ]value</c> arguments into the properties of <see cref="Object"/>.
    /// <c>-x</c> names a short option, <c>--name</c> a long one; <c>-xyz</c> is the short flags x, y
    /// and z. A bool option is on when given alone or as <c>-x+</c>, off as <c>-x-</c>. A list
    /// option takes every following argument up to the next option. Names are case-sensitive.
    /// A <c>/</c> prefix counts as an option only for a name that is set up, so that absolute
    /// paths given as values stay values.
    /// </summary>
    public class FluentCommandLineParser<TBuildType> where TBuildType : new()
    {
        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        private HelpCommandLineOption _helpOption;

        public FluentCommandLineParser()
        {
            Object = new TBuildType();
        }

        /// <summary>The object that parsed values are written to.</summary>
        public TBuildType Object { get; private set; }

        /// <summary>Sets up the option that fills the property that <paramref name="propertyPicker"/> names.</summary>
        public ICommandLineOptionBuilderFluent<TProperty> Setup<TProperty>(Expression<Func<TBuildType, TProperty>> propertyPicker)
        {
            var member = propertyPicker.Body as MemberExpression;
            var property = member?.Member as PropertyInfo;
            if (property == null)
                throw new ArgumentException("The expression must name a property of " + typeof(TBuildType).Name, nameof(propertyPicker));

            var option = new CommandLineOption<TProperty>(value => property.SetValue(Object, value, null));
            _options.Add(option);
            return option;
        }

        /// <summary>Sets up the arguments (names without prefix) that show the help.</summary>
        public IHelpCommandLineOptionFluent SetupHelp(params string[] helpArgs)
        {
            _helpOption = new HelpCommandLineOption(helpArgs);
            return _helpOption;
        }

        /// <summary>Parses the arguments into <see cref="Object"/>.</summary>
        public ICommandLineParserResult Parse(string[] args)
        {
            args = args ?? new string[0];
            var result = new CommandLineParserResult { EmptyArgs = args.Length == 0 };
            var parsed = Tokenize(args);

            if (_helpOption != null && parsed.Any(p => _helpOption.IsHelpKey(p.Key)))
            {
                result.HelpCalled = true;
                _helpOption.ShowHelp(_options);
                return result;
            }

            var found = new HashSet<CommandLineOption>();
            foreach (ParsedArgument argument in parsed)
            {
                if (argument.Option == null)
                {
                    result.Additional.Add(new KeyValuePair<string, string>(argument.Key, string.Join(" ", argument.Values)));
                    continue;
                }
                found.Add(argument.Option);
                string error;
                if (!argument.Option.Bind(argument.Values, out error))
                    result.Errors.Add(error);
            }

            foreach (CommandLineOption option in _options.Where(o => !found.Contains(o)))
            {
                if (option.IsRequired)
                    result.Errors.Add(string.Format("Option '{0}' is required.", option.DisplayName));
                else
                    option.BindDefault();
            }

            return result;
        }

        private sealed class ParsedArgument
        {
            public string Key;
            public CommandLineOption Option;
            public List<string> Values = new List<string>();
        }

        private List<ParsedArgument> Tokenize(string[] args)
        {
            var parsed = new List<ParsedArgument>();
            int i = 0;
            while (i < args.Length)
            {
                List<ParsedArgument> keys = ReadOption(args[i]);
                i++;
                if (keys == null)
                {
                    // A value with no option before it is ignored.
                    continue;
                }
                parsed.AddRange(keys);

                ParsedArgument last = keys[keys.Count - 1];
                if (last.Values.Count > 0) continue;

                OptionArity arity = last.Option?.Arity ?? OptionArity.Many;
                if (arity == OptionArity.Flag)
                {
                    bool b;
                    if (i < args.Length && ReadOption(args[i]) == null && bool.TryParse(args[i], out b))
                        last.Values.Add(args[i++]);
                    continue;
                }
                while (i < args.Length && ReadOption(args[i]) == null)
                {
                    last.Values.Add(args[i++]);
                    if (arity == OptionArity.Single) break;
                }
            }
            return parsed;
        }

        /// <summary>
        /// The option (or the short flags) that an argument names, with an inline value; null when
        /// the argument is a value.
        /// </summary>
        private List<ParsedArgument> ReadOption(string arg)
        {
            if (string.IsNullOrEmpty(arg) || arg.Length < 2) return null;

            string prefix;
            if (arg.StartsWith("--", StringComparison.Ordinal)) prefix = "--";
            else if (arg[0] == '-') prefix = "-";
            else if (arg[0] == '/') prefix = "/";
            else return null;

            string body = arg.Substring(prefix.Length);
            if (body.Length == 0) return null;

            string key = body;
            string inlineValue = null;
            int separator = body.IndexOfAny(new[] { '=', ':' });
            if (separator > 0)
            {
                key = body.Substring(0, separator);
                inlineValue = body.Substring(separator + 1);
            }
            else if (body.Length > 1 && (body.EndsWith("+", StringComparison.Ordinal) || body.EndsWith("-", StringComparison.Ordinal)))
            {
                key = body.Substring(0, body.Length - 1);
                inlineValue = body.EndsWith("+", StringComparison.Ordinal) ? "true" : "false";
            }

            if (prefix == "-" && IsNumber(arg) && Find(key, false) == null) return null;

            if (prefix == "/")
            {
                CommandLineOption option = Find(key, false) ?? Find(key, true);
                if (option == null && !IsHelp(key)) return null;
                return new List<ParsedArgument> { Make(key, option, inlineValue) };
            }

            if (prefix == "--" || key.Length == 1)
                return new List<ParsedArgument> { Make(key, Find(key, prefix == "--"), inlineValue) };

            // "-xyz": combined short options when each letter is one; else one unknown option.
            if (key.All(c => Find(c.ToString(), false) != null || IsHelp(c.ToString())))
            {
                var list = key.Select(c => Make(c.ToString(), Find(c.ToString(), false), null)).ToList();
                if (inlineValue != null) list[list.Count - 1].Values.Add(inlineValue);
                return list;
            }
            return new List<ParsedArgument> { Make(key, Find(key, true), inlineValue) };
        }

        private static ParsedArgument Make(string key, CommandLineOption option, string inlineValue)
        {
            var argument = new ParsedArgument { Key = key, Option = option };
            if (inlineValue != null) argument.Values.Add(inlineValue);
            return argument;
        }

        private CommandLineOption Find(string key, bool longForm)
        {
            return _options.LastOrDefault(o => o.Matches(key, longForm));
        }

        private bool IsHelp(string key)
        {
            return _helpOption != null && _helpOption.IsHelpKey(key);
        }

        private static bool IsNumber(string arg)
        {
            double d;
            return double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }
}
