using System;
namespace Microsoft.CodeAnalysis
{
    // Counterpart to the compiler-generated Microsoft.CodeAnalysis.EmbeddedAttribute,
    // whose presence marks an attribute declaration for embedding into consuming assemblies
    internal sealed class EmbeddedAttribute : Attribute
    {

    }
}
