/*
 * Immutable pair of a PPF id and its monitor state, written into trace property bags by RenderTo;
 * the one-argument constructor starts in PPFMonitorState.Default.
 */
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Contracts.HealthMonitor
{
    public class PPFMonitorInfo : IRenderableAsProperties
    {
        public readonly int PPFId;
        /// <summary>
        /// Both fields are readonly, so a state change needs a new PPFMonitorInfo.
        /// </summary>
        public readonly PPFMonitorState PPFMonitorState;

        public PPFMonitorInfo(int ppfId, PPFMonitorState ppfMonitorState)
        {
            PPFId = ppfId;
            PPFMonitorState = ppfMonitorState;
        }

        public PPFMonitorInfo(int ppfId) : this(ppfId, PPFMonitorState.Default) { }

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(PPFId)] = PPFId;
            props[nameof(PPFMonitorState)] = PPFMonitorState;
        }
    }
}
