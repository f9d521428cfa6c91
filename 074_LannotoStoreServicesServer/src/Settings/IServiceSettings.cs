/*
 * Declares the settable server settings and, through IRenderableAsProperties, a way to export them
 * as named properties. DedupSvc_MaxRealmTrackBlocks is a long here.
 * DedupSvc_DisableDedupServiceErrorDetection is declared on ServiceSettings only, so it can't be
 * reached through this interface.
 */
using System;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Services.Server.Settings
{
    public interface IServiceSettings : IRenderableAsProperties
    {
        #region Public Properties

        TimeSpan OperationInactivityLimit { get; set; }
        TimeSpan LongCallTimeout { get; set; }

        TimeSpan DedupSvc_WaitToForRebuildStateTimeout { get; set; }

        TimeSpan DedupSvc_PruneInterval { get; set; }
        long DedupSvc_MaxRealmTrackBlocks { get; set; }

        int DedupSvcDirect_UntrackByFreeSpaceMaxBatch { get; set; }

        TimeSpan Clock_Leeway { get; set; }

        string LogsFolder { get; set; }
        string ConfigFolder { get; set; }

        #endregion Public Properties
    }
}
