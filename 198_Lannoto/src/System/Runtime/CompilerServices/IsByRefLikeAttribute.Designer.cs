namespace System.Runtime.CompilerServices
{
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    sealed class IsByRefLikeAttribute : Attribute
    {
    }
}
