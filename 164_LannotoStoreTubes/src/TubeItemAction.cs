/*
 * Applies an action to each item fetched from the inner source; TubeSourceConnector.Fetch skips
 * any item for which the action returns false and fetches again.
 */
using System;

namespace Lannoto.Store.Tubes
{
    public class TubeItemAction<TItem> : TubeSourceConnector<TItem>
    {
        private readonly Func<TItem, bool> action;
        public TubeItemAction(TubeSession session, ITubeSource<TItem> innerTube, Func<TItem, bool> action, string name) : base(session, innerTube)
        {
            this.action = action;
            Name = name;
        }

        protected override bool Process(ref TItem item)
        {
            return action.Invoke(item);
        }
    }
}
