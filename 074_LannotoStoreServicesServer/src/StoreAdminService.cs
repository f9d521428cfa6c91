/*
 * Serves the store admin operations by passing each call to ConfigManager: listing, adding or
 * updating, and deleting backup locations, and reading the store service id. Every operation
 * catches any exception and passes it to WCFHelper.TransformException, which traces it with the
 * calling method's name. For fault exceptions the helper only traces and returns, so the
 * operation's own `throw;` rethrows the fault unchanged. Any other exception is wrapped in a
 * StoreServiceFaultException carrying a fault code key and a detail message, which the helper
 * throws in place of the original.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Resource.Properties;
using Lannoto.Store.Services.Server.Clocks;
using Lannoto.Store.Services.Server.Config;

namespace Lannoto.Store.Services.Server
{
    internal class StoreAdminService : IStoreAdminService
    {
        private readonly ConfigManager configManager;

        public StoreAdminService(ConfigManager configManager)
        {
            this.configManager = configManager;
        }

        /// <summary>
        /// List all backup locations on this store
        /// </summary>
        /// <exception cref="StoreServiceFaultException">Thrown in case of an error, check InnerException for details if needed</exception>
        public BackupLocation[] ListBackupLocations()
        {
            try
            {
                // ToArray copies the locations into a new array before returning, so a failure
                // while enumerating happens inside the try and is translated.
                return configManager.GetBackupLocations().ToArray();
            }
            catch (Exception exception)
            {
                WCFHelper.TransformException("Failed to list backup locations", exception, this);
                // This line is reached only when TransformException returns, which happens only
                // for FaultException types; all other exceptions are already replaced by the
                // helper's own throw.
                throw;
            }
        }

        /// <summary>
        /// Add or update a backup location
        /// </summary>
        /// <exception cref="StoreServiceFaultException">Thrown in case of an error, check InnerException for details if needed</exception>
        public void UpsertBackupLocation(BackupLocation backupLocation)
        {
            try
            {
                configManager.UpsertBackupLocation(backupLocation);
            }
            catch (Exception exception)
            {
                WCFHelper.TransformException("Failed to upsert backup location", exception, this);
                throw;
            }
        }

        /// <summary>
        /// Delete backup location
        /// </summary>
        /// <exception cref="StoreServiceFaultException">Thrown in case of an error, check InnerException for details if needed</exception>
        public bool DeleteBackupLocation(Guid backupLocationId)
        {
            try
            {
                // The bool comes straight from ConfigManager; this method adds no meaning of its
                // own to true or false.
                return configManager.DeleteBackupLocation(backupLocationId);
            }
            catch (Exception exception)
            {
                WCFHelper.TransformException($"Failed to delete backup location {backupLocationId}", exception, this);
                throw;
            }
        }

        /// <summary>
        /// Get the store service id.
        /// </summary>
        /// <returns>Guid of the store service</returns>
        /// <exception cref="StoreServiceFaultException">Thrown in case of an error, check InnerException for details if needed</exception>
        public Guid GetStoreServiceId()
        {
            try
            {
                // Even a property read is wrapped, so a failure in the config manager still
                // reaches the client as a StoreServiceFaultException.
                return configManager.StoreServiceId;
            }
            catch (Exception exception)
            {
                WCFHelper.TransformException("Failed to get store service id", exception, this);
                throw;
            }
        }
    }

    internal static class WCFHelper
    {
        /// <summary>
        /// Chooses a fault code key by exception type and either returns, for fault exceptions, or
        /// throws a new StoreServiceFaultException that keeps the original as its inner exception.
        /// </summary>
        private static void TransformException(string message, Exception exception,
            ITraceSource tracer, object caller, [CallerMemberName] string memberName = null)
        {
            // A typed StoreServiceFault is first traced as a multi-line summary: the fault type
            // name, its key, the text looked up under that key in Resources, and the internal
            // detail message.
            if (exception is FaultException<StoreServiceFault> faultException)
            {
                var detail = faultException.Detail;
                if (detail != null)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine(nameof(StoreServiceFault));
                    if (detail.FaultCodeKey != null)
                    {
                        sb.AppendLine("\tFaultCodeKey: " + detail.FaultCodeKey);

                        // Any error during the resource lookup or formatting is swallowed, so
                        // building the summary never hides the exception being handled.
                        try
                        {
                            var str = new System.Resources.ResourceManager(typeof(Resources)).GetString(detail.FaultCodeKey);
                            // A key with no resource entry leaves out the Message line but keeps
                            // the FaultCodeKey line.
                            if (str != null)
                            {
                                if (detail.MessageParameters?.Any() ?? false)
                                    str = string.Format(str, (object) detail.MessageParameters);
                                sb.AppendLine("\tMessage: " + str);
                            }
                        }
                        catch (Exception)
                        {
                            // no-op
                        }
                    }

                    if (detail.InternalDetailMessage != null)
                    {
                        sb.AppendLine("\tInternalDetailMessage: " + detail.InternalDetailMessage);
                    }

                    tracer.Error(sb.ToString(), caller: caller, memberName: memberName);
                }

                // The fault is traced again with its exception and then returned, so the caller
                // rethrows the same fault.
                tracer.Error(message, faultException, caller, memberName);
                return;
            }


            // Fault exceptions that are not StoreServiceFault faults are traced and returned
            // without a summary.
            if (exception is FaultException)
            {
                // No transformation on other fault exceptions
                tracer.Error(message, exception, caller, memberName);
                return;
            }

            // A TimeAnomalyException becomes key "TimeAnomalyError", with a detail that prefixes
            // the full type name to the message.
            if (exception is TimeAnomalyException)
            {
                tracer.Error(message, exception, caller, memberName);
                throw new StoreServiceFaultException(exception,
                    "TimeAnomalyError", $"[{exception.GetType().FullName}] {exception.Message}");
            }

            // The dedup exception supplies its own key, detail message and arguments; a null
            // argument list is passed on as null.
            if (exception is DedupServiceException dedupServiceException)
            {
                tracer.Error(message, exception, caller, memberName);
                throw new StoreServiceFaultException(exception, dedupServiceException.Key, dedupServiceException.ErrorInfo.DetailMessage, dedupServiceException.ErrorInfo.Arguments?.ToArray());
            }

            // Only the message of an invalid-state exception is kept, under key "InvalidState".
            if (exception is InvalidStateException invalidState)
            {
                tracer.Error(message, exception, caller, memberName);
                throw new StoreServiceFaultException(exception,
                    "InvalidState", invalidState.Message);
            }

            // Every other type becomes "UnexpectedError"; for example, an IOException with message
            // "disk full" gives the detail "[System.IO.IOException] disk full".
            tracer.Error(message, exception, caller, memberName);
            throw new StoreServiceFaultException(exception,
                "UnexpectedError", $"[{exception.GetType().FullName}] {exception.Message}");
        }


        /// <summary>
        /// The calling operation's name, such as "ListBackupLocations", is captured here and passed
        /// on explicitly, so traces name the service method and not this helper.
        /// </summary>
        public static void TransformException(string message, Exception exception,
            object caller, [CallerMemberName] string memberName = null)
        {
            TransformException(message, exception, TraceContext.Current.Source, caller, memberName);
        }
    }
}
