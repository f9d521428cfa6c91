/*
 * Producing end of a stage: Fetch's result tells whether an item came out.
 */
namespace Lannoto.Store.Tubes
{
    public interface ITubeSource<TItem> : ITube
    {
        bool Fetch(out TItem item);
    }
}
