/*
 * Gives each job controller's trace source its own log file. Sources that carry a Job property are
 * picked up from the TraceSourceManager's register and unregister streams. On register they get a
 * text writer on a path built from the job and its operation time. On unregister the path is
 * rebuilt with the final result. Callers create sources with CreateOperationControllerTraceSource,
 * which tags the controller, the job and the tracer type before registering. They end them with
 * DisposeOperationControllerTraceSource, which stores the error messages that the unregister step
 * reads. The OperationTime saved on register is read back on unregister, so both paths share one
 * timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Providers.TracingLogProvider
{
  public class ControllerTraceManager : TraceManager, IDisposable
  {
    /// <summary>
    /// Operation tracers may get a result override in their file name. Classified tracers get a
    /// trimmed name ending in .altcom. Other is the fallback when no type is stored.
    /// </summary>
    public enum TracerTypes
    {
      Operation,
      Classified,
      Other,
      // Appended for the offsite server library (264), which names them.
      BackupAndOperation = 3,
    }

    /// <summary>
    /// These are keys into a trace source's Properties. Controller, Job and TracerType are set at
    /// creation, OperationTime on register, and ErrorMessages just before disposal.
    /// </summary>
    public const string ControllerKey = "Controller";
    public const string JobKey = "Job";
    public const string TracerTypeKey = "TracerType";
    public const string OperationTimeKey = "OperationTime";
    public const string ErrorMesssagesKey = "ErrorMessages";
    private readonly IControllerLoggerPathBuilder legacyControllerLoggerPathBuilder;

    private readonly IDisposable registerSourceSubscription;
    private readonly IDisposable unregisterSourceSubscription;

    /// <summary>
    /// A source counts as a controller tracer only if it has properties and one of them is under
    /// JobKey; both subscriptions ignore all other sources.
    /// </summary>
    public static bool IsControllerTracer(ITraceSource tracer)
    {
      return tracer.HasProperties && tracer.Properties.ContainsKey(JobKey);
    }

    public ControllerTraceManager(IControllerLoggerPathBuilder controllerLoggerPathBuilder)
    {
      legacyControllerLoggerPathBuilder = controllerLoggerPathBuilder;
      // The Job filter runs before OnRegisterSource and OnUnregisterSource, so those handlers can
      // rely on the Job entry being present.
      registerSourceSubscription = TraceSourceManager.Instance.OnRegisterSource
        .Where(IsControllerTracer)
        .Subscribe(OnRegisterSource);

      unregisterSourceSubscription = TraceSourceManager.Instance.OnUnregisterSource
        .Where(IsControllerTracer)
        .Subscribe(OnUnregisterSource);
    }

    private string GetTraceFilePath(TracerTypes tracerType, Job job, DateTime timestamp,
      string? operationResultOverride)
    {
      // Only Operation tracers pass the result override on to the builder; every other type passes
      // null.
      var log = legacyControllerLoggerPathBuilder.GetControllerLoggerFilePath(job, timestamp,
        tracerType != TracerTypes.Operation ? null : operationResultOverride);
      // For Classified tracers, the part after the last underscore of the file name is dropped and
      // .altcom follows the extension. For example, dir\A_B_Success.log becomes
      // dir\A_B.log.altcom. A name with no underscore, or with only a leading one, is kept whole.
      if (tracerType == TracerTypes.Classified)
      {
        var filename = Path.GetFileNameWithoutExtension(log);
        var first_ = filename.LastIndexOf('_');
        if (first_ > 0)
        {
          filename = filename.Substring(0, first_);
        }

        log = Path.Combine(Path.GetDirectoryName(log)!,
          filename + Path.GetExtension(log) + ".altcom");
      }

      return log;
    }

    private void OnRegisterSource(ITraceSource traceSource)
    {
      // Any failure, such as a Job entry of another type or a builder error, is swallowed, and
      // that source then gets no log file.
      try
      {
        var job = (Job) traceSource.Properties[JobKey];
        // A job with no operation time (DateTime.MinValue) is stamped with the local time now. The
        // value is saved so that the unregister step builds its path from the same time.
        var timestamp = job.OperationTime == DateTime.MinValue ? DateTime.Now : job.OperationTime;
        traceSource.Properties[OperationTimeKey] = timestamp;

        var tracerType = GetTracerType(traceSource);
        // No result is known yet at registration, so no override is passed.
        var log = GetTraceFilePath(tracerType, job, timestamp, null);

        AddTextWriterObserver(traceSource, log);
      }
      catch
      {
      }
    }

    private void OnUnregisterSource(ITraceSource traceSource)
    {
      // The delegate recomputes the path with the stored timestamp, adding any result override
      // found at the end.
      MoveIfPathChanged(traceSource, () =>
      {
        var job = (Job) traceSource.Properties[JobKey];
        var timestamp = (DateTime) traceSource.Properties[OperationTimeKey];
        var tracerType = GetTracerType(traceSource);
        string? opResultOverride = null;
        // Only Operation tracers whose job RanWithExceptionWarnings get an override. Any warning
        // sets Warning. A warning whose single item has code ALTERR_BASEBACKUPCONTROLLER_033 sets
        // SuccessDiskIssues and stops the scan. For example, [Error, Warning with that one item]
        // gives SuccessDiskIssues, while [Warning with two items] gives Warning.
        if (tracerType == TracerTypes.Operation)
        {
          if (job.OperationResult?.JobResult == BaseResult.RanWithExceptionWarnings)
          {
            // DisposeOperationControllerTraceSource stores an IList here, an empty array when
            // there are no messages to keep.
            foreach (var err in (IList<ErrorMessage>) traceSource.Properties[ErrorMesssagesKey])
            {
              if (err.Severity == ErrorMessageSeverity.Warning)
              {
                opResultOverride = "Warning";
                if (err.Items?.Count == 1 && err.Items[0].ErrorCode == "ALTERR_BASEBACKUPCONTROLLER_033")
                {
                  opResultOverride = "SuccessDiskIssues";
                  break;
                }
              }
            }
          }
        }

        return GetTraceFilePath(tracerType, job, timestamp, opResultOverride);
      });
    }

    public static TracerTypes GetTracerType(ITraceSource traceSource)
    {
      // Returns Other when there are no properties or the TracerType entry isn't a TracerTypes
      // value.
      if (traceSource.HasProperties &&
          traceSource.Properties.TryGetValue(TracerTypeKey, out var value) &&
          value is TracerTypes tracerType)
      {
        return tracerType;
      }

      return TracerTypes.Other;
    }

    public static ITraceSource CreateOperationControllerTraceSource(
      IOperationController controller,
      Job job,
      TracerTypes tracerType = TracerTypes.Operation)
    {
      // The name joins the controller type, job id and tracer type, for example
      // BackupController:42:Operation. The threshold All lets every level through.
      var traceSource = new TraceSource(
        $"{controller.GetType().Name}:{job.ID}:{tracerType}", false)
      {
        Threshold = TraceLevel.All
      };

      traceSource.Properties.Add(ControllerKey, controller);
      traceSource.Properties.Add(JobKey, job);
      traceSource.Properties.Add(TracerTypeKey, tracerType);

      // The properties are added before registering, so the Job filter and OnRegisterSource find
      // them.
      TraceSourceManager.Instance.RegisterSource(traceSource);
      return traceSource;
    }

    public static void DisposeOperationControllerTraceSource(ITraceSource? controllerTracer,
      IList<ErrorMessage>? errorMessages)
    {
      if (controllerTracer == null)
      {
        return;
      }

      var tracerType = GetTracerType(controllerTracer);
      // Messages are kept only for Operation tracers. Other types, or a null list, get an empty
      // array, so the unregister step's cast still finds a list.
      controllerTracer.Properties[ErrorMesssagesKey] = tracerType == TracerTypes.Operation && errorMessages != null
        ? errorMessages
        : Array.Empty<ErrorMessage>();

      // The ErrorMessages entry is set before disposal.
      controllerTracer.Dispose();
    }

    /// <summary>
    /// Adds the assembly's name and version under title. Any failure, such as a null entry
    /// assembly, skips that entry without stopping the trace.
    /// </summary>
    private static void AddAssemblyDetails(
      string title,
      Func<Assembly?> getAssembly,
      IDictionary<string, object> props)
    {
      try
      {
        var assemblyName = getAssembly()!.GetName();
        props[title] = new Dictionary<string, object>
        {
          {"Name", assemblyName.Name!},
          {"Version", assemblyName.Version!}
        };
      }
      catch
      {
      }
    }

    /// <summary>
    /// Writes a banner named after the operation type at Transition level. It then writes system
    /// info: the entry assembly as Service, the assembly holding Inception as SBL, and the job's
    /// fields under Operation. The caller's member name is passed through to both.
    /// </summary>
    public static void TraceOperationInfo(ITraceSource tracer, Job job, object caller,
      [CallerMemberName] string? memberName = null)
    {
      BannerTracer.Banner(tracer, job.JobType.OperationType.ToString(), caller, TraceLevel.Transition, memberName);
      tracer.TraceSystemInfo(caller, props =>
      {
        AddAssemblyDetails("Service", Assembly.GetEntryAssembly, props);
        AddAssemblyDetails("SBL", () => typeof(Inception).Assembly, props);

        props["Operation"] = new Dictionary<string, object>
        {
          {"Job.OperationType", job.JobType.OperationType},
          {"Job.SubOperationType", job.JobType.SubOperationType},
          {"Job.TriggerType", job.TriggerType},
          {"Job.ID", job.ID},
          {"Job.HostName", job.HostName},
          {"Job.VmName", job.VmName},
          {"Job.Entity", job.Entity},
          {"Job.OperationTime", job.OperationTime},
          {"Job.OperationParameters", job.OperationParameters},
        };
      }, memberName);
    }

    public void Dispose()
    {
      // Ends both subscriptions so that later register and unregister events aren't handled.
      unregisterSourceSubscription?.Dispose();
      registerSourceSubscription?.Dispose();
    }
  }
}
