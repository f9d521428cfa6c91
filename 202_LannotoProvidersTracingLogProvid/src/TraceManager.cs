/*
 * Builds the file observers that turn trace sources into log files, and handles the related file
 * work. AddTextWriterObserver picks one of three writers for a tracer: a daily rolling file, a
 * scrambled file for classified controller tracers, or a plain file whose path is kept under
 * PathKey. MoveIfPathChanged later renames a plain file once its final name is known, and
 * ResilientMoveFile avoids overwriting an existing file. Declassified scopes raise a
 * per-async-flow counter that IsClassifiedTracingAllowed checks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Providers.Scrambling;

namespace Lannoto.Providers.TracingLogProvider
{
    public class TraceManager
    {
        public const string PathKey = "Path";

        /// <summary>
        /// Scope that allows classified tracing on the current async flow until it is released, and
        /// pushes a ScopedTraceSource for that time.
        /// </summary>
        private sealed class DeclassifiedTraceScope : Releasable
        {
            private ScopedTraceSource _tracerScope;

            public DeclassifiedTraceScope(ITraceSource innerTracer)
            {
                _tracerScope = new ScopedTraceSource(innerTracer ?? TraceContext.Current.Source);
                // The AsyncLocal counter lets scopes nest, so tracing stays allowed until every
                // open scope is released.
                AllowClassifiedTraceCount.Value++;
            }

            public override void Release()
            {
                var tracerScope = _tracerScope;
                // The field is cleared before the check, so a second Release does nothing and the
                // counter is decremented only once per scope.
                _tracerScope = null;

                if (tracerScope != null)
                {
                    AllowClassifiedTraceCount.Value--;
                    tracerScope.Dispose();
                }
            }
        }

        /// <summary>
        /// RSA public parameters given to ScrambledOutStream for classified tracer files.
        /// </summary>
        private static readonly RSAParameters ScrambleKey = new RSAParameters { Modulus = new byte[] { 0 /* placeholder: scramble key modulus */ }, Exponent = new byte[] { 1, 0, 1 } };

        static TraceManager()
        {
            DefaultSources.Main.Threshold = TraceLevel.All;
            DefaultSources.MetaTrace.Threshold = TraceLevel.All;
        }

        /// <summary>
        /// Errors are swallowed, so a folder that cannot be created shows up later as a failure to
        /// open the file.
        /// </summary>
        public static void SafeCreateFolder(string filePath)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rotation applies to SBL service tracers and to any tracer that none of the specialised
        /// managers claims. Controller tracers are excluded, so classified controller tracers can
        /// reach the scramble branch in AddTextWriterObserver.
        /// </summary>
        protected static bool ShouldWriterRotate(ITraceSource tracer)
        {
            return SblTraceManager.IsSblServiceTracer(tracer) ||
                   (!ControllerTraceManager.IsControllerTracer(tracer) && !SblTraceManager.IsSblTracer(tracer) && !SliceTraceManager.IsSliceTracer(tracer) && !VssTraceManager.IsVssTracer(tracer) && !ReplicationTargetTraceManager.IsReplicationTracer(tracer));
        }

        protected static bool ShouldScramble(ITraceSource tracer)
        {
            return ControllerTraceManager.GetTracerType(tracer) == ControllerTraceManager.TracerTypes.Classified;
        }

        /// <summary>
        /// Rotation is tested before scrambling, so a tracer that passes ShouldWriterRotate is
        /// never scrambled.
        /// </summary>
        protected static IObserver<TraceItem> AddTextWriterObserver(ITraceSource tracer, string filePath)
        {
            SafeCreateFolder(filePath);
            IObserver<TraceItem> observer;

            if (ShouldWriterRotate(tracer))
            {
                // The rolling file name puts the date from args.State in front of the file name,
                // so "logs\svc.log" becomes "logs\yyyy-MM-dd_svc.log" in the same folder.
                observer = new DailyRollingTextWriterObserver(
                    args => Path.Combine(Path.GetDirectoryName(filePath), string.Format("{0:yyyy'-'MM'-'dd}_{1}", args.State, Path.GetFileName(filePath))));
            }
            else if (ShouldScramble(tracer))
            {
                // FileMode.CreateNew throws if the file already exists, and the exception goes up
                // to the caller. With leaveOpen false, disposing the StreamWriter also closes the
                // scrambling and file streams.
                observer = new TextWriterObserver(new StreamWriter(
                    new ScrambledOutStream(
                        new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None), ScrambleKey), Encoding.UTF8, 1024, false), false);
            }
            else
            {
                observer = new TextWriterObserver(filePath);
                // Only this branch records PathKey, so MoveIfPathChanged can only rename plain
                // files.
                tracer.Properties[PathKey] = filePath;
            }

            var disposableObserver = observer as IDisposable;

            if (disposableObserver != null)
                tracer.AlsoDispose(disposableObserver);

            // Both the observer and its subscription are tied to the tracer, so disposing the
            // tracer closes the file.
            tracer.AlsoDispose(tracer.TraceItems.Subscribe(observer));

            return observer;
        }

        /// <summary>
        /// Paths are compared without regard to case, so a change in case alone does not rename the
        /// file. Any failure, including a missing or wrongly typed PathKey or a failed move, is
        /// logged to MetaTrace and not thrown.
        /// </summary>
        protected void MoveIfPathChanged(ITraceSource traceSource, Func<string> getNewPath)
        {
            try
            {
                string newPath = getNewPath.Invoke();

                string oldPath = (string)traceSource.Properties[PathKey];

                if (!StringComparer.OrdinalIgnoreCase.Equals(newPath, oldPath))
                {
                    ResilientMoveFile(oldPath, newPath);
                }
            }
            catch (Exception ex)
            {
                DefaultSources.MetaTrace.Error("Failed to unregister trace source " + traceSource?.Name, ex, this);
            }
        }

        protected void MoveIfPathChanged(ITraceSource traceSource, Func<ITraceSource, string> getNewPath)
        {
            MoveIfPathChanged(traceSource, () => getNewPath.Invoke(traceSource));
        }

        /// <summary>
        /// If "dir\run.log" exists, the names "dir\run(1).log", "dir\run(2).log" and so on are
        /// tried until one is free. The extension keeps its leading dot.
        /// </summary>
        public static void ResilientMoveFile(string fromPath, string toPath)
        {
            if (File.Exists(toPath))
            {
                string directory = Path.GetDirectoryName(toPath);
                string filename = Path.GetFileName(toPath);
                string extension = Path.GetExtension(toPath);

                filename = filename.Substring(0, filename.Length - extension.Length);
                int index = 0;

                do
                {
                    index++;
                    toPath = Path.Combine(directory, string.Format("{0}({1}){2}", filename, index, extension));
                } while (File.Exists(toPath));
            }

            File.Move(fromPath, toPath);
        }

        public static IReleasable StartDeclassifiedTraceScope(ITraceSource traceSource)
        {
            return new DeclassifiedTraceScope(traceSource);
        }

        /// <summary>
        /// True inside any open declassified scope on the current async flow, or for any classified
        /// controller tracer.
        /// </summary>
        public static bool IsClassifiedTracingAllowed(ITraceSource tracer)
        {
            return AllowClassifiedTraceCount.Value > 0 || ControllerTraceManager.GetTracerType(tracer) ==
                   ControllerTraceManager.TracerTypes.Classified;
        }

        /// <summary>
        /// AsyncLocal values flow into child async calls, but changes made in a child do not flow
        /// back to its caller.
        /// </summary>
        private static readonly AsyncLocal<long> AllowClassifiedTraceCount = new AsyncLocal<long>();
    }
}
