// Stands in for FluentCommandLineParser (Fclp): the outcome of a parse.
using System.Collections.Generic;

namespace Fclp
{
    internal sealed class CommandLineParserResult : ICommandLineParserResult
    {
        public List<string> Errors { get; } = new List<string>();
        public List<KeyValuePair<string, string>> Additional { get; } = new List<KeyValuePair<string, string>>();

        public bool HasErrors => Errors.Count > 0;
        public string ErrorText => string.Join("\n", Errors);
        public bool HelpCalled { get; set; }
        public bool EmptyArgs { get; set; }
        public IEnumerable<KeyValuePair<string, string>> AdditionalOptionsFound => Additional;
    }
}
