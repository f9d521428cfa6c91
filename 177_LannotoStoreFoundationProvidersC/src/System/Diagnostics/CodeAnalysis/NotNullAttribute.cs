namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// The nullable analysis attribute of newer frameworks, which net48 lacks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed class NotNullAttribute : Attribute
    {
    }
}
