/*
 * Gives each store operation's trace source its own log file. When a source carrying an
 * OperationData under OperationPropKey is registered, Configure builds a file name from the
 * operation's start time, type, id and status under the Ops subfolder of the traces folder,
 * subscribes a text writer to the source, stores the path under TracerPathKey and writes a header
 * block. When the source is unregistered, Unconfigure builds the name again from the current
 * operation data and renames the file if the name has changed, choosing a numbered free name if
 * the target exists. Configure has to run first, since Unconfigure reads the path it stored.
 */
using System;
using System.IO;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Services.Server.Operations;

namespace Lannoto.Store.Services.Server.Traces
{
    internal static class OperationTracing
    {
        public const string OperationPropKey = "StoreOperation";
		public const string TracerPathKey = "TracerPath";

        private static readonly ITraceSource Tracer = ServiceTracing.Tracer;

        /// <summary>
        /// Produces "yyyy-MM-dd HH-mm-ss" start time, operation type, the id as 32 hex digits
        /// without hyphens, and status, joined by underscores with a .log extension.
        /// </summary>
        private const string OperationTracerPattern = "{0:yyyy'-'MM'-'dd' 'HH'-'mm'-'ss}_{1}_{2:N}_{3}.log";

        private const string OperationTracerFolder = "Ops";

        private static string GetOperationTracerFilename(OperationData operation)
        {
            return string.Format(OperationTracerPattern, operation.StartTime, operation.OperationType, operation.OperationId, operation.Status);
        }

        private static string GetOperationTracerPath(OperationData operation, string tracesFolder)
        {
            string filePath = GetOperationTracerFilename(operation);
            return Path.Combine(tracesFolder, OperationTracerFolder, filePath);
        }

        internal static void Configure(ITraceSource source)
        {
            var filePath = GetOperationTracerPath((OperationData) source.Properties[OperationPropKey], ServiceTracing.TracesFolder);
            // Creates the Ops subfolder if it is missing, so the writer can open its file.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            var textWriter = new TextWriterObserver(filePath);
            source.AlsoDispose(textWriter);
            source.TraceItems.Subscribe(textWriter);

            // The path used at start is saved because the status in the name can differ by the
            // time Unconfigure runs.
            source.Properties[TracerPathKey] = filePath;

			Tracing.InitTracer(source);
        }

        internal static void Unconfigure(ITraceSource source)
		{
			var operation = (OperationData) source.Properties[OperationPropKey];
			var detailedTracePath = (string) source.Properties[TracerPathKey];
	        var finalizedDetailedTracePath = GetOperationTracerPath(operation, ServiceTracing.TracesFolder);

			// The comparison ignores case, so a name that differs only in letter case is not
			// renamed.
			if (!string.Equals(detailedTracePath, finalizedDetailedTracePath, StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					ResilientMoveFile(detailedTracePath, finalizedDetailedTracePath);
				}
				catch (Exception exception)
				{
					Tracer.Error($"Failed to rename operation logger ({operation}) from {detailedTracePath} to {finalizedDetailedTracePath}", exception, typeof(OperationTracing));
				}
			}
		}

		private static void ResilientMoveFile(string fromPath, string toPath)
		{
			// For example, if "x.log" exists, "x(1).log", "x(2).log" and so on are tried until one
			// does not exist.
			if (File.Exists(toPath))
			{
				var directoryPath = Path.GetDirectoryName(toPath);
				var filename = Path.GetFileName(toPath);
				var fileExt = Path.GetExtension(toPath);
				// Remove extension
				filename = filename.Substring(0, filename.Length - fileExt.Length);

                var i = 0;
				do
				{
					i++;
					toPath = Path.Combine(directoryPath, $"{filename}({i}){fileExt}");
				} while (File.Exists(toPath));
			}

			File.Move(fromPath, toPath);
		}
	}
}
