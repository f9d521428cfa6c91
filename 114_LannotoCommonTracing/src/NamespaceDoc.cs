/*
 * Holds only NamespaceDoc, an internal class with no members or behavior.
 */
namespace Lannoto.Common.Tracing {
    class NamespaceDoc {

    }
}
