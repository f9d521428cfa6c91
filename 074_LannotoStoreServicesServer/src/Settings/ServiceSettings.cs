/*
 * Holds the server's settings as plain settable properties and renders them as named properties.
 * Setters store any value without validation. RenderTo adds one entry per setting to the caller's
 * dictionary. It formats time spans in human-readable form and passes the numbers and the flag
 * through unchanged. LogsFolder and ConfigFolder are not rendered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Services.Server.Settings
{
    internal class ServiceSettings : IServiceSettings, IRenderableAsProperties
    {
        #region Public Properties

        public TimeSpan OperationInactivityLimit { get; set; }
        public TimeSpan LongCallTimeout { get; set; }

        public long DedupSvc_MaxRealmTrackBlocks { get; set; }
        public TimeSpan DedupSvc_WaitToForRebuildStateTimeout { get; set; }
        public bool DedupSvc_DisableDedupServiceErrorDetection { get; set; }

        public TimeSpan DedupSvc_PruneInterval { get; set; }

        public int DedupSvcDirect_UntrackByFreeSpaceMaxBatch { get; set; }


        public TimeSpan Clock_Leeway { get; set; }

        public string LogsFolder { get; set; }
        public string ConfigFolder { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Uses Add, so with a Dictionary that already holds one of these names, the call throws.
        /// Pass a dictionary that has none of these keys.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props.Add("OperationInactivityLimit", OperationInactivityLimit.FormatTimeSpanAsHumanReadable());
            props.Add("LongCallTimeout", LongCallTimeout.FormatTimeSpanAsHumanReadable());

            props.Add("Clock_Leeway", Clock_Leeway.FormatTimeSpanAsHumanReadable());

            
            props.Add("DedupSvc_WaitToForRebuildStateTimeout", DedupSvc_WaitToForRebuildStateTimeout.FormatTimeSpanAsHumanReadable());
            props.Add("DedupSvc_DisableDedupServiceErrorDetection", DedupSvc_DisableDedupServiceErrorDetection);

            props.Add("DedupSvcDirect_UntrackByFreeSpaceMaxBatch", DedupSvcDirect_UntrackByFreeSpaceMaxBatch);

            props.Add("DedupSvc_PruneInterval", DedupSvc_PruneInterval.FormatTimeSpanAsHumanReadable());
            props.Add("DedupSvc_MaxRealmTrackBlocks", DedupSvc_MaxRealmTrackBlocks);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// A rooted path is kept as given, and any other is joined to basePath before GetFullPath
        /// normalizes it. Example: "Logs" with base C:\Data gives C:\Data\Logs, and "..\x" gives
        /// C:\x.
        /// </summary>
        private static String ExpandRelativePath(String relativePath, String basePath)
        {
            return Path.GetFullPath(Path.IsPathRooted(relativePath)
                                        ? relativePath
                                        : Path.Combine(basePath, relativePath));
        }

        #endregion Private Methods
    }
}
