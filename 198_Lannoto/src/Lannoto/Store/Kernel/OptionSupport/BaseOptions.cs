/*
 * Gives options classes a fixed lifecycle and a set of range checks. The constructor and
 * deserialization both run Initialize, so a new object and one about to be filled from stored data
 * start from the same defaults. Validate runs after deserialization only, not after the
 * constructor. Each check compares through IComparable and on failure builds an exception whose
 * message reads "TypeName.Option rule".
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Kernel.OptionSupport
{
    /// <summary>
    /// Base of all options: Initialize sets the defaults before any stored value is read, Validate
    /// checks the values once they are read, and a value out of range throws
    /// <see cref="ArgumentOutOfRangeException"/> naming the option.
    /// </summary>
    [DataContract]
    public abstract class BaseOptions : IOptions, IRenderable
    {
        protected BaseOptions()
        {
            // The virtual Initialize runs from the base constructor, so an override executes
            // before the derived constructor's body.
            Initialize();
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void Validate()
        {
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) => Initialize();

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context) => Validate();

        public virtual void RenderTo(IndentedTextWriter writer)
        {
            AutoRenderer.Instance.AutoRender(this, writer);
        }

        protected void CheckGreaterThan<T>(T value, T limit, string name) where T : IComparable<T>
        {
            // The bound is strict: a value equal to the limit fails, so a zero TimeSpan checked
            // against zero throws.
            if (value.CompareTo(limit) <= 0)
                throw OutOfRange(name, value, $"must be greater than {limit}");
        }

        protected void CheckGreaterThanOrEqual<T>(T value, T limit, string name) where T : IComparable<T>
        {
            // Here equality passes and only a value below the limit throws.
            if (value.CompareTo(limit) < 0)
                throw OutOfRange(name, value, $"must be at least {limit}");
        }

        protected void CheckLessThanOrEqual<T>(T value, T limit, string name) where T : IComparable<T>
        {
            if (value.CompareTo(limit) > 0)
                throw OutOfRange(name, value, $"must be at most {limit}");
        }

        protected void CheckBetweenInclusive<T>(T value, T min, T max, string name) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0)
                throw OutOfRange(name, value, $"must be between {min} and {max}");
        }

        protected void CheckEnumDefined<T>(T value, string name) where T : struct
        {
            // Enum.IsDefined accepts only named members, so a flags combination with no single
            // name of its own fails this check.
            if (!Enum.IsDefined(typeof(T), value))
                throw OutOfRange(name, value, $"is not a {typeof(T).Name} value");
        }

        protected void CheckDateTimeKind(DateTime value, string name, DateTimeKind kind)
        {
            if (value.Kind != kind)
                throw OutOfRange(name, value, $"must be of kind {kind}, not {value.Kind}");
        }

        /// <summary>
        /// For PeriodicOptions with CheckPeriod zero the message begins
        /// "PeriodicOptions.CheckPeriod must be greater than 00:00:00", with the name as ParamName
        /// and the value as ActualValue.
        /// </summary>
        private ArgumentOutOfRangeException OutOfRange(string name, object value, string rule) =>
            new ArgumentOutOfRangeException(name, value, $"{GetType().Name}.{name} {rule}");
    }
}
