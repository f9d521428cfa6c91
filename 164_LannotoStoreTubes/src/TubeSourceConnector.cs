namespace Lannoto.Store.Tubes
{
    /// <summary>
    /// Abstract class that connects a tube source to an inner tube source and allows to modify the object fetched
    /// </summary>
    /// <typeparam name="TItem">Type of objects fetched</typeparam>
    public abstract class TubeSourceConnector<TItem> : TubeConnector, ITubeSource<TItem>
    {
        protected abstract bool Process(ref TItem item);

        protected TubeSourceConnector(TubeSession session, ITubeSource<TItem> innerTube) : base(session, innerTube)
        {
        }

        protected ITubeSource<TItem> InnerTubeSource => (ITubeSource<TItem>)InnerTube;

        /// <summary>
        /// Keeps fetching until Process accepts an item or the inner source runs out, so rejected
        /// items are dropped silently.
        /// </summary>
        public bool Fetch(out TItem item)
        {
            do
            {
                var fetched = InnerTubeSource.Fetch(out item);
                if (!fetched)
                    return false;
            } while (!Process(ref item));
            return true;
        }
    }
}
