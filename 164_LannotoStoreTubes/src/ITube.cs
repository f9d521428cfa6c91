/*
 * Common contract for every pipeline stage: a settable display name.
 */
namespace Lannoto.Store.Tubes
{
    public interface ITube
    {
        string Name { get; set; }
    }
}
