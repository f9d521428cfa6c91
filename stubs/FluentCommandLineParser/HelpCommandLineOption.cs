// Stands in for FluentCommandLineParser (Fclp): the help option and its text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fclp
{
    internal sealed class HelpCommandLineOption : IHelpCommandLineOptionFluent
    {
        private readonly string[] _helpArgs;
        private Action<string> _callback;

        public HelpCommandLineOption(string[] helpArgs)
        {
            _helpArgs = helpArgs ?? new string[0];
        }

        public IHelpCommandLineOptionFluent Callback(Action<string> callback)
        {
            _callback = callback;
            return this;
        }

        public bool IsHelpKey(string key)
        {
            return _helpArgs.Any(a => string.Equals(a, key, StringComparison.Ordinal));
        }

        public void ShowHelp(IEnumerable<CommandLineOption> options)
        {
            _callback?.Invoke(Format(options));
        }

        /// <summary>
        /// One line per option: a tab, the names ("l:location"), a tab and the description.
        /// </summary>
        private static string Format(IEnumerable<CommandLineOption> options)
        {
            var list = options.ToList();
            if (list.Count == 0) return "No options have been setup";
            var sb = new StringBuilder();
            sb.AppendLine();
            foreach (CommandLineOption option in list.OrderBy(o => o.ShortName ?? o.LongName, StringComparer.Ordinal))
            {
                sb.Append('\t');
                sb.Append(option.DisplayName);
                sb.Append('\t');
                sb.Append(option.Description);
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
