/*
 * Sink built from delegates: Put calls putAction and CompletePut calls completeAction, and a
 * missing delegate makes that call do nothing. putAction's boolean result is discarded.
 */
using System;

namespace Lannoto.Store.Tubes
{
    public class TubeSinkAction<TItem> : Tube, ITubeSink<TItem>
    {
        private readonly Func<TItem, bool> putAction;
        private readonly Action completeAction;

        public TubeSinkAction(TubeSession session, string name, Func<TItem, bool> putAction = null, Action completeAction = null) : base(session)
        {
            this.putAction = putAction;
            this.completeAction = completeAction;
            Name = name;
        }

        public void CompletePut()
        {
            completeAction?.Invoke();
        }

        public void Put(TItem item)
        {
            putAction?.Invoke(item);
        }
    }
}
