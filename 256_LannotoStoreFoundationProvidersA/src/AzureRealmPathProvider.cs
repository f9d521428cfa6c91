/*
 * Declares a public class with no members, so it carries no state or behavior.
 */
namespace Lannoto.Store.Foundation.Providers.Azure
{
    public class AzureRealmPathProvider
    {
    }
}
