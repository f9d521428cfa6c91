namespace System.Runtime.CompilerServices
{
    /// <summary>Indicates that compiler support for a particular feature is required for the location where this attribute is applied.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        // This attribute is emitted by the compiler and thus we need to match the API that the compiler will emit.  These
        // fields are not necessary for our own nullable annotations.
#pragma warning disable CA1019 // Define accessors for attribute arguments
        /// <summary>Initializes the attribute with a single non-null value.</summary>
        /// <param name="b">
        /// <see cref="System.Byte"/> is used for storage because a generic type argument can have an annotation (oblivious, not-null, or nullable).
        /// The values for not_annotated and annotated are defined in NullableAttribute.
        /// </param>
        public NullableContextAttribute(byte b) => Flag = b;

        /// <summary>
        /// The default annotation for members of the marked type or method, used where a member
        /// carries no NullableAttribute of its own. It holds the same kind of value as one entry of
        /// NullableFlags.
        /// </summary>
        public readonly byte Flag;
#pragma warning restore CA1019 // Define accessors for attribute arguments
    }
}
