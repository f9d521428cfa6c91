namespace System.Runtime.CompilerServices
{
    /// <summary>Indicates that compiler support for a particular feature is required for the location where this attribute is applied.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        // This attribute is emitted by the compiler and thus we need to match the API that the compiler will emit.  These
        // fields are not necessary for our own nullable annotations.
#pragma warning disable CA1019 // Define accessors for attribute arguments
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
        /// <summary>Initializes the attribute with a single non-null value.</summary>
        /// <param name="b"></param>
        public NullableAttribute(byte b) => this.NullableFlags = new byte[] { b };

        /// <summary>Initializes the attribute with the specified list of flags.</summary>
        /// <param name="nullableFlags">
        /// A list of <see cref="System.Byte"/> values that (in the source language) represent the nullable annotations of a type's
        /// generic type arguments.  If a type has multiple generic arguments, then the order they are represented in this array is
        /// the same order as they appear in source.
        /// </param>
        public NullableAttribute(byte[] nullableFlags) => this.NullableFlags = nullableFlags;

        /// <summary>
        /// One flag per type position, in source order. The single-byte constructor stores a
        /// one-element array, so readers can always index this array.
        /// </summary>
        public readonly byte[] NullableFlags;
#pragma warning restore CA1019 // Define accessors for attribute arguments
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
    }
}
