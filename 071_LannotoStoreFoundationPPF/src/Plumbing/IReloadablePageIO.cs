/*
 * Page I/O that also exposes a string instance identifier.
 */
namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    interface IReloadablePageIO : IPageIO
    {
        string InstanceId { get; }
    }
}
