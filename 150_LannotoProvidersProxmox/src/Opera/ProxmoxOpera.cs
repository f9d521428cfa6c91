/*
 * Base for Proxmox operations run over SSH. It carries the operation type used for error mapping,
 * and a tracer. It opens one SSH session lazily on first use and registers it with a Releaser, so
 * Release closes it along with anything else added there. Pvesh wrappers are built on that
 * session, and the cluster resource list is cached after the first fetch.
 */
using System;
using System.Runtime.ExceptionServices;

using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Apis.PveshSupport;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Ssh;
using Renci.SshNet;

namespace Lannoto.Providers.Proxmox.Opera;

/// <summary>
///    Perform operations for the Proxmox controller.
/// </summary>
public abstract class ProxmoxOpera : Releasable
{
   /// <summary>
   /// Selects which rules in ProxmoxErrorMapper can apply to this operation's failures.
   /// </summary>
   public enum OperaTypes
   {
      Backup,
      Restore,
      Environment
   }


   public readonly OperaTypes OperaType;
   public readonly ITraceSource Tracer;

   private readonly ConnectionInfo    _sshConnectionInfo;
   private          SshSession _ssh;

   protected readonly IProxmoxControllerOptions ProxmoxOptions;
   private            ClusterResource[]         _pveResources;
   /// <summary>
   /// Collects resources this operation owns. Release releases all of them.
   /// </summary>
   protected readonly Releaser                  _releaser = new();

   protected ProxmoxOpera(OperaTypes operaType, ConnectionInfo sshConnectionInfo,
                          IProxmoxControllerOptions proxmoxOptions, ITraceSource tracer = null)
   {
      OperaType          = operaType;
      // Falls back to the current trace context's source when no tracer is given. A null
      // connection info throws at once.
      Tracer             = tracer ?? TraceContext.Current.Source;
      _sshConnectionInfo = sshConnectionInfo ?? throw new ArgumentNullException(nameof(sshConnectionInfo));
      ProxmoxOptions     = proxmoxOptions;
   }

   #region SSH

   protected SshSession Ssh
   {
      get
      {
         // Created on first access and registered for release. Later accesses reuse the same
         // session.
         if (_ssh is null)
         {
            _ssh = new SshSession(_sshConnectionInfo, Tracer);
            _releaser.AddReleasable(_ssh);
         }

         return _ssh;
      }
   }

   #endregion

   #region Pvesh

   /// <summary>
   /// A new wrapper on every access, all sharing the single SSH session.
   /// </summary>
   protected Pvesh Pvesh => new(Ssh, Tracer);

   protected ClusterResource[] GetPveResources(SshCommandProfile sshProfile)
   {
      // Fetched only once. Later calls return the cached array and ignore the sshProfile argument.
      if (_pveResources is null)
      {
         _pveResources = Pvesh.GetResources(sshProfile);
      }

      return _pveResources;
   }

   #endregion

   /// <summary>
   /// Never returns: it throws a mapped ProxmoxException or rethrows the original exception.
   /// </summary>
   protected void MapAndThrow(ExceptionDispatchInfo exceptionDispatchInfo)
   {
      ProxmoxErrorMapper.MapAndThrow(OperaType, exceptionDispatchInfo, Tracer);
   }

   public override string ToString()
   {
      // Shows host, port and user name only, formatted with invariant culture.
      return FormattableString.Invariant($"Host: {_sshConnectionInfo.Host}:{_sshConnectionInfo.Port} User: {_sshConnectionInfo.Username}");
   }

   #region IReleasable

   public override void Release()
   {
      Tracer.Trace("Releasing opera");
      _releaser.Release();
      Tracer.Debug("Released opera");
   }

   #endregion
}
