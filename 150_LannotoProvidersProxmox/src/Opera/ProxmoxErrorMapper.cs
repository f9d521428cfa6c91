/*
 * Turns a failed SSH command into a typed Proxmox error code, or rethrows the original exception
 * unchanged when nothing fits. MapAndThrow searches the caught exception for an
 * SshCommandException and tests its outcome against a fixed, ordered table of MapEntry rules.
 * Every rule carries optional criteria: operation type, a command-text regex, an exit status and
 * an output-line regex. The first rule whose criteria all hold decides the code. The method never
 * returns normally: it either throws a ProxmoxException that wraps the original, or rethrows the
 * original.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Providers.Proxmox.Opera;

namespace Lannoto.Providers.Proxmox.Opera;

internal static class ProxmoxErrorMapper
{
   /// <summary>
   /// One mapping rule. A null criterion acts as a wildcard, so a rule with only an operation type
   /// catches every failure of that type.
   /// </summary>
   private class MapEntry
   {
      public readonly ProxmoxOpera.OperaTypes? OperaType;
      public readonly Regex                    CommandTextRegex;
      public readonly int?                     ExitStatus;
      public readonly Regex                    FreeTextRegex;
      public readonly ProxmoxException.Codes   MappedError;

      public MapEntry(ProxmoxOpera.OperaTypes? operaType, string commandTextPattern, int? exitStatus, string freeTextPattern,
                      ProxmoxException.Codes mappedError)
      {
         OperaType        = operaType;
         // An empty or null pattern leaves the regex null, so that criterion is skipped in
         // Matches.
         CommandTextRegex = string.IsNullOrEmpty(commandTextPattern) ? null : new Regex(commandTextPattern, RegexOptions.CultureInvariant);
         ExitStatus       = exitStatus;
         FreeTextRegex    = string.IsNullOrEmpty(freeTextPattern) ? null : new Regex(freeTextPattern, RegexOptions.CultureInvariant);
         MappedError      = mappedError;
      }


      public bool Matches(ProxmoxOpera.OperaTypes operaType, Providers.Ssh.SshCommandOutcome outcome)
      {
         // A successful outcome never maps, even when a catch-all rule would otherwise accept it.
         if (outcome.Classification == Providers.Ssh.SshCommandOutcome.Classifications.Success) return false;

         // A null OperaType matches any operation. A set one must equal the caller's type.
         if (OperaType is {} thatOpera && thatOpera != operaType) return false;

         // When a command regex is set but the outcome has no command text, the rule fails rather
         // than matching.
         if (CommandTextRegex is not null && (outcome.Command.CommandText is null || !CommandTextRegex.IsMatch(outcome.Command.CommandText))) return false;

         if (ExitStatus.HasValue && ExitStatus != outcome.Command.ExitStatus) return false;

         // The free-text criterion holds if at least one non-empty line of the outcome's text
         // matches. For example, a single "VM is locked" line among many is enough.
         if (FreeTextRegex is not null && !outcome.AllText.Any(line => !string.IsNullOrEmpty(line) && FreeTextRegex.IsMatch(line))) return false;

         return true;
      }
   }


   // ORDER IS CRITICAL -- FIRST MATCH WINS
   private static readonly MapEntry[] _Mapings =
   [
      // VM is locked
      new(ProxmoxOpera.OperaTypes.Backup, @"^vzdump\b", 255, "ERROR: can't acquire lock .* - interrupted by signal", ProxmoxException.Codes.VmIsLocked),
      new(ProxmoxOpera.OperaTypes.Backup, @"^vzdump\b", 255, "ERROR: Backup of VM [0-9]+ failed - can't lock file", ProxmoxException.Codes.VmIsLocked),
      new(ProxmoxOpera.OperaTypes.Backup, @"^vzdump\b", 255, "ERROR: Backup of VM [0-9]+ failed - VM is locked", ProxmoxException.Codes.VmIsLocked),

      // No such VM
      new(ProxmoxOpera.OperaTypes.Backup, @"^qm status\b", 2, @"Configuration file '[^']*' does not exist", ProxmoxException.Codes.VmNoFound),

      // Default local:backups not available
      new(ProxmoxOpera.OperaTypes.Backup, @"^vzdump\b", 255, "could not get storage information for 'local': can't use storage 'local' for backups - wrong content type", ProxmoxException.Codes.StorageContentTypeError),

      // VM is locked
      new(ProxmoxOpera.OperaTypes.Restore, @"^qm disk rescan\b", 255, "VM is locked", ProxmoxException.Codes.HostLockState),

      // Unable to create image
      new(ProxmoxOpera.OperaTypes.Restore, @"^qm set\b", 255, @"unable to create image: '[^']*'-locked command timed out - aborting", ProxmoxException.Codes.StorageUnavailable),

      // No space left on device (restore, target)
      new(ProxmoxOpera.OperaTypes.Restore, @"^dd\b", 1, @"error writing '[^']*': No space left on device", ProxmoxException.Codes.NoFreeSpace),

      // No space left on device (backup, source)
      new(ProxmoxOpera.OperaTypes.Backup, @"^vzdump\b", 28, null, ProxmoxException.Codes.NoFreeSpace),

      // Secondary catchall for backup
      new(ProxmoxOpera.OperaTypes.Backup, @"^vzdump\b", null, null, ProxmoxException.Codes.BackupVzCatchAll),

      // Catchall for backup
      new(ProxmoxOpera.OperaTypes.Backup, null, null, null, ProxmoxException.Codes.BackupCatchAll),

      // Catchall for environment
      new(ProxmoxOpera.OperaTypes.Environment, null, null, null, ProxmoxException.Codes.EnvironmentCatchAll)
   ];


   /// <summary>
   /// Example: a Backup whose failed command starts with "vzdump" and exits 28 skips the earlier
   /// 255-only rules and maps to NoFreeSpace. The same command exiting 255 with unlisted text falls
   /// through to BackupVzCatchAll. Restore has no catch-all, so an unmatched restore failure is
   /// rethrown as is.
   /// </summary>
   public static void MapAndThrow(ProxmoxOpera.OperaTypes operaType, ExceptionDispatchInfo exceptionDispatchInfo, ITraceSource tracer)
   {
      // We usually get wrapped in some other exceptions, so scan through for a command error
      Providers.Ssh.SshCommandException sshEx = exceptionDispatchInfo.SourceException.All().OfType<Providers.Ssh.SshCommandException>().FirstOrDefault();
      // If no SshCommandException appears anywhere in the chain, no rule is tried.
      if (sshEx is not null)
      {
         Providers.Ssh.SshCommandOutcome sshOutcome = sshEx.CommandOutcome;
         MapEntry                        map        = _Mapings.FirstOrDefault(m => m.Matches(operaType, sshOutcome));
         if (map is not null)
         {
            (tracer ?? TraceContext.Current.Source).Trace("Mapped to " + map.MappedError);
            // The original exception becomes the inner exception, so its details stay reachable
            // from the mapped error.
            throw new ProxmoxException(map.MappedError, exceptionDispatchInfo.SourceException);
         }
      }

      // ExceptionDispatchInfo.Throw rethrows the original exception with its original stack trace
      // preserved.
      exceptionDispatchInfo.Throw();
   }
}
