/*
 * Receiving end of a stage: takes items, then a completion signal.
 */
namespace Lannoto.Store.Tubes
{
    public interface ITubeSink<in TItem> : ITube
    {
        void Put(TItem item);
        void CompletePut();
    }
}
