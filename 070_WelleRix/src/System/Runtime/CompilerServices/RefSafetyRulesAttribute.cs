namespace System.Runtime.CompilerServices;

/// <summary>Indicates that compiler support for a particular feature is required for the location where this attribute is applied.</summary>
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class RefSafetyRulesAttribute : Attribute
{
    /// <summary>
    /// Allowed once per module; the version is stored as given and not checked.
    /// </summary>
    public RefSafetyRulesAttribute(int version)
    {
        Version = version;
    }

    public readonly int Version;
}
