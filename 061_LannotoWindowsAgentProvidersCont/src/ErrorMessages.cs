/*
 * Turns an exception into the JSON error text stored on a job result, choosing a
 * WindowsAgentStrings resource key and an optional detail argument packed into an ErrorInfo.
 * GenerateErrorMessage sends an AggregateException to HandleAggregateException, which passes a
 * batch containing a TransferUnitException on to HandleTransferUnitException; any other exception
 * goes to HandleException, which walks the InnerException chain. Both paths fall back to the first
 * non-aggregate message and then to a generic key. If building the ErrorInfo throws, the failure
 * is logged and a plain-text message from GetExceptionString is returned instead.
 */
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Resources;
using Lannoto.WindowsAgent.Resources.Strings;
using System;
using System.Linq;
using System.Resources;
using System.ServiceModel;
using Lannoto.Common.Error;
using Lannoto.Store.Services.Contracts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    internal static class ErrorMessages
    {

        /// <summary>
        /// Walks from the outer exception inward; the first level that matches a branch wins, and
        /// within one level the branches are tried in the order written. Example: a WmiException
        /// wrapping a DataTransferException yields WmiExceptionError because the outer level is
        /// tested first.
        /// </summary>
        private static ErrorInfo HandleException(Exception ex)
        {
            Exception exception;

            for (exception = ex; exception != null; exception = exception.InnerException)
            {
                var type = exception.GetType();

                if (exception is AttachException)
                {
                    return new ErrorInfo("AttachExceptionError", typeof(WindowsAgentStrings));
                }
                else if (exception is DataTransferException)
                {
                    return new ErrorInfo("DataTransferExceptionError", typeof(WindowsAgentStrings));
                }
                else if (exception is ShadowCopyException)
                {
                    return new ErrorInfo("ShadowCopyExceptionError", typeof(WindowsAgentStrings));
                }
                else if (exception is DiskContentsException)
                {
                    return new ErrorInfo("DiskContentsExceptionError", typeof(WindowsAgentStrings));
                }
                else if (exception is DriveEnumerationException)
                {
                    // DriveEnumerationException shares the disk contents key.
                    return new ErrorInfo("DiskContentsExceptionError", typeof(WindowsAgentStrings));
                }
                else if (exception is WmiException)
                {
                    return new ErrorInfo("WmiExceptionError", typeof(WindowsAgentStrings));
                }
                else if (exception is WriterException || exception is ReaderException)
                {
                    return new ErrorInfo("ReaderWriterExceptionError", typeof(WindowsAgentStrings));
                }
                else if (exception is StoreServiceFaultException storeFaultEx)
                {
                    // A store fault passes its InternalDetailMessage as the detail argument.
                    return new ErrorInfo("GenericExceptionErrorDetails", typeof(WindowsAgentStrings), ((FaultException<StoreServiceFault>)storeFaultEx).Detail.InternalDetailMessage);
                }
                else if (exception as LannotoError is LannotoError lannotoError)
                {
                    return lannotoError.ErrorInfo;
                }
                else if (exception is OperationCanceledException)
                {
                    // A cancellation anywhere in the chain is reported as a failure to connect to
                    // the backup location.
                    return new ErrorInfo("FailedToConnectToBackupLocation", typeof(WindowsAgentStrings));

                }
                else if (type.IsSubclassOf(typeof(LannotoError)))
                {
                    LannotoError errGeneral = (LannotoError)exception;
                    return errGeneral.ErrorInfo;
                }
            }

            #region Handle subclasses of Exception

            //Look for the first valid exception
            Exception firstNonAggrEx = GetFirstNonAggregateException(ex);
            // Reached when nothing in the chain matched; an exception with a non-aggregate inner
            // yields the inner message, so an InvalidOperationException wrapping an IOException
            // reports the IOException's message.
            if (firstNonAggrEx != null && !string.IsNullOrEmpty(firstNonAggrEx.Message))
            {
                return new ErrorInfo("GenericExceptionErrorDetails", typeof(WindowsAgentStrings), firstNonAggrEx.Message);
            }

            //Try using the exception message
            if (!string.IsNullOrEmpty(ex.Message))
            {
                return new ErrorInfo("GenericExceptionErrorDetails", typeof(WindowsAgentStrings), ex.Message);
            }
            #endregion

            #region Lastly return a generic exception error

            //All else failed, try using a generic error
            return new ErrorInfo("GenericExceptionError", typeof(WindowsAgentStrings));

            #endregion
        }

        /// <summary>
        /// Follows InnerException links, passing over links whose exact type is AggregateException,
        /// and returns the first other inner exception; with no such inner it returns ex itself,
        /// and null only for null input. Only InnerException is followed, which for an
        /// AggregateException is its first inner exception, so the others are never visited.
        /// </summary>
        private static Exception GetFirstNonAggregateException(Exception ex)
        {
            Exception current = ex;
            while (current != null)
            {
                Exception inner = current.InnerException;
                if (inner != null && inner.GetType() != typeof(AggregateException))
                {
                    return inner;
                }

                current = inner;
            }

            return ex;
        }

        /// <summary>
        /// Each value is a distinct power of two, so the kinds found in one chain combine into a
        /// single value that is tested with HasFlag.
        /// </summary>
        [Flags]
        private enum ExceptionFlags : short
        {
            None = 0,
            ReaderException = 1,
            WriterException = 2,
            WindowsAgentTimeoutException = 4,
            WindowsAgentInvalidDataException = 8,
            StoreServiceFault = 16,
            LannotoErrorOrSubtype = 32,
        }

        /// <summary>
        /// Inspects only the exceptions below ex, never ex itself, along the single InnerException
        /// chain; each level sets at most one flag, from the first branch it matches. For an
        /// AggregateException the chain starts at its first inner exception.
        /// </summary>
        private static ExceptionFlags GetInnerExceptionFlags(Exception ex)
        {
            ExceptionFlags flags = ExceptionFlags.None;

            Exception innerException = ex;
            while (innerException.InnerException != null)
            {
                innerException = innerException.InnerException;

                if (innerException is ReaderException)
                {
                    flags |= ExceptionFlags.ReaderException;
                }
                else if (innerException is WriterException)
                {
                    flags |= ExceptionFlags.WriterException;
                }
                else if (innerException is WindowsAgentTimeoutException)
                {
                    flags |= ExceptionFlags.WindowsAgentTimeoutException;
                }
                else if (innerException is WindowsAgentInvalidDataException)
                {
                    flags |= ExceptionFlags.WindowsAgentInvalidDataException;
                }
                else if (innerException is FaultException<StoreServiceFault>)
                {
                    flags |= ExceptionFlags.StoreServiceFault;
                }
                else if (innerException is LannotoError)
                {
                    flags |= ExceptionFlags.LannotoErrorOrSubtype;
                }
                else if (innerException != null && innerException.GetType().IsSubclassOf(typeof(LannotoError)))
                {
                    flags |= ExceptionFlags.LannotoErrorOrSubtype;
                }
            }

            return flags;
        }

        /// <summary>
        /// Priority order: reader, writer, timeout, invalid data, store fault, LannotoError, then
        /// any other exception.
        /// </summary>
        private static ErrorInfo HandleTransferUnitException(TransferUnitException outerEx, AggregateException ex)
        {
            // Restore selects the "restore" or "backup" argument that several keys below receive.
            bool isRestore = outerEx.Restore;
            var flags = GetInnerExceptionFlags(ex);

            if (flags.HasFlag(ExceptionFlags.ReaderException))
            {
                var exception = ex.InnerExceptions.First(e => e.GetType() == typeof(ReaderException)) as ReaderException;
                return exception.GetErrorInfo(isRestore);
            }

            if (flags.HasFlag(ExceptionFlags.WriterException))
            {
                var exception = ex.InnerExceptions.First(e => e.GetType() == typeof(WriterException)) as WriterException;
                return exception.GetErrorInfo(isRestore);
            }

            if (flags.HasFlag(ExceptionFlags.WindowsAgentTimeoutException))
            {
                return new ErrorInfo("TimeoutExceptionError", typeof(WindowsAgentStrings), isRestore ? "restore" : "backup");
            }

            if (flags.HasFlag(ExceptionFlags.WindowsAgentInvalidDataException))
            {
                var exception = ex.InnerExceptions.First(e => e.GetType() == typeof(WindowsAgentInvalidDataException)) as WindowsAgentInvalidDataException;
                return exception.GetErrorInfo(isRestore);
            }

            // This step reads no flag: it looks for a direct inner exception whose own
            // InnerException is exactly FaultException<StoreServiceFault> and reports the
            // wrapper's message.
            if (ex.InnerExceptions.Any(e => e.InnerException?.GetType() == typeof(FaultException<StoreServiceFault>)))
            {
                var exception = ex.InnerExceptions.First(e => e.InnerException?.GetType() == typeof(FaultException<StoreServiceFault>));
                return new ErrorInfo("StoreServiceFaultError", typeof(WindowsAgentStrings), isRestore ? "restore" : "backup", exception.Message);
            }

            if (flags.HasFlag(ExceptionFlags.LannotoErrorOrSubtype))
            {
                var exception = ex.InnerExceptions.First(e => e.GetType().IsSubclassOf(typeof(LannotoError)) || e.GetType() == typeof(LannotoError)) as LannotoError;
                return exception.ErrorInfo;
            }

            // Reached when no known kind was found; the first direct inner that is not a
            // TransferUnitException supplies the message.
            if (ex.InnerExceptions.Any())
            {
                var exception = ex.InnerExceptions.First(e => e.GetType() != typeof(TransferUnitException));
                return new ErrorInfo("InvalidDataExceptionError", typeof(WindowsAgentStrings), isRestore ? "restore" : "backup", exception.Message);

            }
            // Reached only when the aggregate has no inner exceptions.
            return new ErrorInfo("GenericOperationExceptionError", typeof(WindowsAgentStrings), isRestore ? "restore" : "backup");

        }

        private static ErrorInfo HandleAggregateException(AggregateException ex)
        {
            ResourceManager strings = new ResourceManager(typeof(WindowsAgentStrings));
            //check if TransferUnitException
            Exception exception = ex.InnerExceptions.FirstOrDefault(s => s.GetType() == typeof(TransferUnitException));

            if (exception != null)
            {
                return HandleTransferUnitException((TransferUnitException)exception, ex);
            }

            //Look for the first valid exception
            Exception firstNonAggrEx = GetFirstNonAggregateException(ex);
            // For an aggregate this is normally its first inner exception, so an
            // AggregateException holding an IOException reports the IOException's message.
            if (firstNonAggrEx != null && !string.IsNullOrEmpty(firstNonAggrEx.Message))
            {
                return new ErrorInfo("GenericExceptionErrorDetails", typeof(WindowsAgentStrings), firstNonAggrEx.Message);

            }

            //Try using the exception message
            if (!string.IsNullOrEmpty(ex.Message))
            {
                return new ErrorInfo("GenericExceptionErrorDetails", typeof(WindowsAgentStrings), ex.Message);
            }

            //Try using an inner exception message
            if (ex.InnerExceptions.Count > 0)
            {
                Exception innerException = ex.InnerExceptions.First();
                return new ErrorInfo("GenericExceptionErrorDetails", typeof(WindowsAgentStrings), innerException.Message);

            }

            //All else failed, try using a generic error
            return new ErrorInfo("GenericExceptionError", typeof(WindowsAgentStrings));
        }

        /// <summary>
        /// Gives the same JSON form as GenerateErrorMessage, with the fixed OperationAborted key.
        /// </summary>
        public static string GetAbortedErrorMessage() => new ErrorInfo("OperationAborted", typeof(WindowsAgentStrings)).ToJsonString();

        public static string GenerateErrorMessage(Exception ex, ITraceSource logger, object caller)
        {
            try
            {
                ErrorInfo errorInfo;
                // Matches on the runtime type, so an AggregateException or any subclass of it
                // takes the aggregate path.
                switch (ex)
                {
                    case AggregateException aggregateException:
                        errorInfo = HandleAggregateException(aggregateException);
                        break;
                    default:
                        errorInfo = HandleException(ex);
                        break;
                }
                return errorInfo.ToJsonString();
            }
            catch (Exception e)
            {
                // Any failure while mapping or serialising is logged here, and the method still
                // returns a string.
                logger.Error("Cannot generate error message", e, caller);
            }
            return GetExceptionString(ex, false);
        }

        public static string GetExceptionString(Exception ex, bool addStackTrace)
        {
            // Example without stack trace, for an exception "A" wrapping "B": "[Exception
            // Message]: A", then a new line with "[Inner Exception Message]: B".
            return "[Exception Message]: " + ex.Message + (addStackTrace ? "\r\n" + "[Exception Stacktrace]: " + ex.StackTrace : "") + AddInternalExceptions(ex, addStackTrace);
        }

        /// <summary>
        /// Recurses once per InnerException level; a blank-line separator and the inner type and
        /// stack trace are added only when addStackTrace is true.
        /// </summary>
        private static string AddInternalExceptions(Exception ex, bool addStackTrace)
        {
            if (ex.InnerException != null)
            {
                return (addStackTrace ? "\r\n\r\n" : "\r\n") + "[Inner Exception Message]: " + ex.InnerException.Message + (addStackTrace ? "\r\n" + "[Inner Exception Type]: " + ex.InnerException.GetType() + "\r\n" + "[Inner Exception Stacktrace]: " + ex.InnerException.StackTrace : "") + AddInternalExceptions(ex.InnerException, addStackTrace);
            }

            return "";
        }
    }
}
