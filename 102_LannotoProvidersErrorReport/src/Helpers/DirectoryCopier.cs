/*
 * Recursively copies a directory tree into a target folder, skipping paths named in an optional
 * exclude list, and stops early once Terminate sets a shared abort flag. Copy handles the files at
 * one level first, then recurses into each subdirectory with the same exclude list. A directory
 * that matches an exclude is removed from that list, so the caller sees the list change. Terminate
 * can run on another thread while Copy is enumerating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.ErrorReport.Helpers
{
      public class DirectoryCopier : IDirectoyCopier, ITerminatable
      {
         /// <summary>
         /// Volatile so a Terminate call from another thread is seen by the TakeWhile checks;
         /// nothing sets it back to false, so an aborted instance stays aborted.
         /// </summary>
         private volatile bool _abort;

         public DirectoryCopier()
         {
            _abort = false;
         }

         public void Copy(string sourceDirectory, string targetDirectory, List<string> excludes = null)
         {
            // Returns without copying when source and target are the same path (case-insensitive),
            // when the source is missing, or when abort is already set.
            if (sourceDirectory.Equals(targetDirectory, StringComparison.OrdinalIgnoreCase) ||
                  FolderOp.Exists(sourceDirectory) == false ||
                  _abort)
            {
               return;
            }

            FolderOp.Create(targetDirectory);

            // TakeWhile re-reads the flag before each file, so termination takes effect between
            // files, not in the middle of a copy.
            foreach (var file in Directory.GetFiles(sourceDirectory).TakeWhile(directory => !_abort))
            {
               // Matching is exact, case-sensitive full-path equality; SingleOrDefault throws if
               // the same path appears twice in the list.
               if ((excludes != null) && Enumerable.SingleOrDefault(excludes, (x) => x.Equals(file)) != null)
               {
                  continue;
               }

               var fileName = Paths.GetFileName(file);
               if (fileName != null)
               {
                  FileOp.SafeCopy(file, Paths.Combine(targetDirectory, fileName), true);
               }
            }

            foreach (var directory in Directory.GetDirectories(sourceDirectory).TakeWhile(directory => !_abort))
            {
               if (excludes != null)
               {
                  var reportedExclude = Enumerable.SingleOrDefault(excludes, (x) => x.Equals(directory));
                  if (reportedExclude != null)
                  {
                     // Only directory matches are removed from the shared list, so the caller's
                     // list shrinks; file excludes stay in it.
                     excludes.Remove(reportedExclude);

                     continue;
                  }
               }

               var directoryName = Paths.GetFileName(directory);
               if (directoryName != null)
               {
                  var targetSubDirectory = Paths.Combine(targetDirectory, directoryName);

                  // Passes the same list instance down, so removals made at deeper levels are seen
                  // by later siblings.
                  Copy(directory, targetSubDirectory, excludes);
               }
            }
         }

         public void Terminate(ILogProvider logProvider)
         {
            try
            {
               _abort = true;
            }
            catch (Exception e)
            {
               logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
            }
         }
      }
   }
