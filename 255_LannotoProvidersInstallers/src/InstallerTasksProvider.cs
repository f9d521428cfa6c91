/*
 * Deletes a fixed set of older disk-library DLLs from the application's base directory, with a
 * machine-wide named mutex coordinating the work across processes. The method waits up to ten
 * seconds for the mutex, then checks for each file and deletes it through FileOp. Any failure on a
 * single file is logged, and the loop moves on. The mutex is released in a finally block, but only
 * when this call holds it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;


namespace Lannoto.Providers.Installers
{
    public class InstallerTasksProvider
    {
      

        /// <summary>
        /// Removes older binaries driver files form INSTALLDIR folder VDDK6 driver is installed. 
        /// </summary>
        /// <param name="logger"></param>
        public static void RemoveVddk5FileFromHomeFolder(ILogProvider logger)
        {
            // Only bare file names are listed; they are joined to the base directory below, so no
            // subfolders are touched.
            var vddk5Files = new[]
            {
                "glib-2.0.dll",
                "gobject-2.0.dll",
                "gthread-2.0.dll",
                "gvmomi.dll",
                "iconv.dll",
                "intl.dll",
                "libcurl.dll",
                "libeay32.dll",
                "liblber.dll",
                "libldap.dll",
                "libldap_r.dll",
                "libxml2.dll",
                "ssleay32.dll",
                "types.dll",
                "vddkcs.dll",
                "vixDiskLib.dll",
                "vixDiskLibVim.dll",
                "vixMntapi.dll",
                "vmacore.dll",
                "vmomi.dll",
                "zlib1.dll"
            };

            // The Global\ prefix puts the mutex in the global kernel namespace, so processes in
            // other sessions open the same object.
            var mutexId = @"Global\0799AB5A-B5D7-4CDC-B3FF-2083BE121EF7";
            bool mutexCreated;
            // Granting FullControl to the World SID lets processes under any account open and wait
            // on the mutex.
            var mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,AccessControlType.Allow);

            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAccessRule);

            using (var mutex = new Mutex(false, mutexId, out mutexCreated,mutexSecurity))
            {
                var hasHandle = false;               
                
                try
                {
                    try
                    {
                    
                        // The wait lasts at most 10000 ms, which is ten seconds.
                        hasHandle = mutex.WaitOne(10000, false);

                        if (!hasHandle)
                        {
                            logger.Trace(logger.GetTypeMethodLabel("InstallerTasksProvider", MethodInfo.GetCurrentMethod().Name), "Failed to get mutex to delete old VDDK files.");
                        }
                      
                    }
                    catch (AbandonedMutexException)
                    {
                        // The previous owner exited without releasing the mutex, but the wait
                        // still hands ownership to this thread, so it must be released later.
                        hasHandle = true;
                    }

                    logger.Trace(logger.GetTypeMethodLabel("InstallerTasksProvider", MethodInfo.GetCurrentMethod().Name), "Cleaning older VDDK drivers from [" + AppDomain.CurrentDomain.BaseDirectory + "]");

                    // Select is lazy, so each path is combined as the loop reaches it. For
                    // example, a base directory of C:\App\ gives C:\App\zlib1.dll.
                    var filesPathsToDelete = vddk5Files.Select(file => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        file));

                    foreach (var filePath in filesPathsToDelete)
                    {
                        // A per-file try keeps one locked file from stopping deletion of the rest.
                        try
                        {
                            if (FileOp.Exists(filePath))
                            {
                                FileOp.SafeDelete(filePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Trace(logger.GetTypeMethodLabel("InstallerTasksProvider", MethodInfo.GetCurrentMethod().Name), $"Cannot remove {filePath}: {ex}"); 
                        }

                    }
                }
                finally
                {
                    // ReleaseMutex throws if the calling thread does not own the mutex.
                    if (hasHandle)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

   
    }
}
