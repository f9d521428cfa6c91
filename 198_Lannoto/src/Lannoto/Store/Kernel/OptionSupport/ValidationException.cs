using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Store.Kernel.OptionSupport
{
    /// <summary>
    /// Thrown by an options type's Validate when its values break a rule that spans several
    /// options; the message names the options type and lists the offending values.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(Type optionsType, string message, IDictionary<string, object> values)
            : base(Format(optionsType, message, values))
        {
            this.OptionsType = optionsType;
            this.Values = values ?? new Dictionary<string, object>();
        }

        public Type OptionsType { get; }

        public IDictionary<string, object> Values { get; }

        private static string Format(Type optionsType, string message, IDictionary<string, object> values)
        {
            var text = $"{optionsType?.Name}: {message}";
            if (values != null && values.Count > 0)
            {
                text += " (" + string.Join(", ", values.Select(v => $"{v.Key} = {v.Value}")) + ")";
            }

            return text;
        }
    }
}
