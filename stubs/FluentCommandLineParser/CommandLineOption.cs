// Stands in for FluentCommandLineParser (Fclp): one option set up on the parser.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Fclp
{
    /// <summary>
    /// An option with its names, its settings and the way its value reaches the build object.
    /// </summary>
    internal abstract class CommandLineOption
    {
        public string ShortName { get; protected set; }
        public string LongName { get; protected set; }
        public string Description { get; protected set; }
        public bool IsRequired { get; protected set; }

        /// <summary>Short and long name as the help and the errors show them, e.g. "l:location".</summary>
        public string DisplayName
        {
            get
            {
                if (ShortName != null && LongName != null) return ShortName + ":" + LongName;
                return ShortName ?? LongName;
            }
        }

        /// <summary>How many of the arguments that follow the option are its values.</summary>
        public abstract OptionArity Arity { get; }

        public bool Matches(string key, bool longForm)
        {
            if (longForm) return LongName != null && string.Equals(LongName, key, StringComparison.Ordinal);
            return ShortName != null && string.Equals(ShortName, key, StringComparison.Ordinal);
        }

        /// <summary>Parses the values given after the option and assigns the result; false when they do not parse.</summary>
        public abstract bool Bind(IList<string> values, out string error);

        /// <summary>Assigns the default when one was set.</summary>
        public abstract void BindDefault();
    }

    internal enum OptionArity
    {
        /// <summary>A bool: no value needed; a following "true"/"false" is taken.</summary>
        Flag,
        /// <summary>One value.</summary>
        Single,
        /// <summary>A list: every following argument up to the next option.</summary>
        Many
    }

    internal sealed class CommandLineOption<TProperty> : CommandLineOption,
        ICommandLineOptionBuilderFluent<TProperty>, ICommandLineOptionFluent<TProperty>
    {
        private readonly Action<TProperty> _assign;
        private Action<TProperty> _callback;
        private bool _hasDefault;
        private TProperty _default;

        public CommandLineOption(Action<TProperty> assign)
        {
            _assign = assign;
        }

        public ICommandLineOptionFluent<TProperty> As(char shortOption, string longOption)
        {
            ShortName = shortOption.ToString();
            LongName = longOption;
            return this;
        }

        public ICommandLineOptionFluent<TProperty> As(char shortOption)
        {
            ShortName = shortOption.ToString();
            return this;
        }

        public ICommandLineOptionFluent<TProperty> As(string longOption)
        {
            LongName = longOption;
            return this;
        }

        public ICommandLineOptionFluent<TProperty> Required()
        {
            IsRequired = true;
            return this;
        }

        public ICommandLineOptionFluent<TProperty> SetDefault(TProperty value)
        {
            _hasDefault = true;
            _default = value;
            return this;
        }

        public ICommandLineOptionFluent<TProperty> WithDescription(string description)
        {
            Description = description;
            return this;
        }

        public ICommandLineOptionFluent<TProperty> Callback(Action<TProperty> callback)
        {
            _callback = callback;
            return this;
        }

        public override OptionArity Arity
        {
            get
            {
                if (typeof(TProperty) == typeof(bool)) return OptionArity.Flag;
                return GetListElementType(typeof(TProperty)) != null ? OptionArity.Many : OptionArity.Single;
            }
        }

        public override void BindDefault()
        {
            if (_hasDefault) Assign(_default);
        }

        public override bool Bind(IList<string> values, out string error)
        {
            error = null;
            object parsed;
            if (!TryConvert(typeof(TProperty), values, out parsed))
            {
                error = values.Count == 0
                    ? string.Format("Option '{0}' expects a value.", DisplayName)
                    : string.Format("Option '{0}' parse error: could not parse '{1}' to '{2}'.", DisplayName, string.Join(" ", values), typeof(TProperty).Name);
                return false;
            }
            Assign((TProperty)parsed);
            return true;
        }

        private void Assign(TProperty value)
        {
            _assign?.Invoke(value);
            _callback?.Invoke(value);
        }

        private static bool TryConvert(Type type, IList<string> values, out object result)
        {
            result = null;
            if (type == typeof(bool))
            {
                // A flag alone, "-v" or "-v+", is on; "-v-" is off; a following true/false is taken as the value.
                if (values.Count == 0) { result = true; return true; }
                bool b;
                if (bool.TryParse(values[0], out b)) { result = b; return true; }
                return false;
            }

            Type elementType = GetListElementType(type);
            if (elementType != null)
            {
                if (values.Count == 0) return false;
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                foreach (string value in values)
                {
                    object item;
                    if (!TryConvertSingle(elementType, value, out item)) return false;
                    list.Add(item);
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, list.Count);
                    list.CopyTo(array, 0);
                    result = array;
                }
                else
                {
                    result = list;
                }
                return true;
            }

            if (values.Count != 1) return false;
            return TryConvertSingle(type, values[0], out result);
        }

        private static Type GetListElementType(Type type)
        {
            if (type == typeof(string)) return null;
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                if (definition == typeof(List<>) || definition == typeof(IList<>) ||
                    definition == typeof(IEnumerable<>) || definition == typeof(ICollection<>))
                    return type.GetGenericArguments()[0];
            }
            return null;
        }

        private static bool TryConvertSingle(Type type, string value, out object result)
        {
            result = null;
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) type = underlying;
            if (type == typeof(string)) { result = value; return true; }
            try
            {
                if (type.IsEnum)
                {
                    result = Enum.Parse(type, value, true);
                    return Enum.IsDefined(type, result) || value.All(char.IsDigit);
                }
                TypeConverter converter = TypeDescriptor.GetConverter(type);
                if (!converter.CanConvertFrom(typeof(string))) return false;
                result = converter.ConvertFromString(null, CultureInfo.InvariantCulture, value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
