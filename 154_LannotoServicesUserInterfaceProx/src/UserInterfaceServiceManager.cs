/*
 * Hosts the user interface service as a WCF web service and prepares the per-profile data it
 * relies on. BuildService first runs InitSession, which makes sure the console data folder exists
 * and writes default connection and language files when they are missing. InitSession then loads
 * both files into the shared Session instance and makes sure the screenshot folder exists.
 * BuildService next opens a WebServiceHost around the injected service object and keeps it in a
 * field so UnloadService can close it later. Failures at each stage are logged through the log
 * provider rather than passed to the caller.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using System.Reflection;

namespace Lannoto.Services.UserInterface.Proxy
{
    public class UserInterfaceServiceManager : IServiceManager
    {
        /// <summary>
        /// Assigned only by BuildService and null until then, which is why UnloadService checks for
        /// null before closing.
        /// </summary>
        private ServiceHost serviceHost;

        private readonly IUserInterfaceService userInterfaceService;
        private readonly IUiProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        private readonly IFileProtector fileProtector;

        /// <summary>
        /// All four dependencies are required: a null one throws ArgumentNullException naming that
        /// parameter before any field is set.
        /// </summary>
        public UserInterfaceServiceManager(IUserInterfaceService userInterfaceService, IUiProviderFactory providerFactory, ILogProvider logProvider, IFileProtector fileProtector)
        {
            if (userInterfaceService == null)
            {
                throw new ArgumentNullException("userInterfaceService");
            }

            if (providerFactory == null)
            {
                throw new ArgumentNullException("providerFactory");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            if (fileProtector == null)
            {
                throw new ArgumentNullException("fileProtector");
            }

            this.userInterfaceService = userInterfaceService;
            this.providerFactory = providerFactory;
            this.logProvider = logProvider;
            this.fileProtector = fileProtector;
        }

        public void BuildService()
        {
            // Despite its name, this flag becomes true only once Open returns without throwing.
            // While it is false, the finally block aborts the host instead of leaving it
            // half-open.
            var serviceClosed = false;

            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(UserInterfaceServiceManager).FullName, MethodBase.GetCurrentMethod().Name), "Attempting to Host WCF Service");
                
                InitSession();

                try
                {
                    // The service object is passed as a singleton instance, so requests are
                    // handled by this one injected object.
                    serviceHost = new WebServiceHost(userInterfaceService);
                    serviceHost.Open();

                    serviceClosed = true;
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(UserInterfaceServiceManager).FullName, MethodBase.GetCurrentMethod().Name), ex);
                }
                finally
                {
                    if (!serviceClosed)
                    {
                        serviceHost.Abort();
                    }
                }

                // The state is checked here because a failed Open does not make this method throw:
                // the inner catch only logs, so reaching this line does not mean the host is open.
                if (serviceHost.State == CommunicationState.Opened)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(UserInterfaceServiceManager).FullName, MethodBase.GetCurrentMethod().Name), "WCF Service Host Successful - CommunicationState Opened");  
                }
                else
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(UserInterfaceServiceManager).FullName, MethodBase.GetCurrentMethod().Name), "WCF Service Host Failed");

                    // Uses the same pattern as the open step above: a graceful Close is tried
                    // first, and Abort runs only when Close throws.
                    var abortMode = false;
                    try
                    {
                        serviceHost.Close();
                        abortMode = true;
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(UserInterfaceServiceManager).FullName, MethodBase.GetCurrentMethod().Name), ex);
                    }
                    finally
                    {
                        if (!abortMode)
                        {
                            serviceHost.Abort();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Outermost guard: an exception anywhere in the hosting sequence is logged, and
                // BuildService returns normally with serviceHost in whatever state it reached.
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(UserInterfaceServiceManager).FullName, MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        public void UnloadService()
        {
            try
            {
                // There is nothing to close when BuildService was never called.
                if (serviceHost == null) return;
                
                serviceHost.Close();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(UserInterfaceServiceManager).FullName, MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// The order of steps matters: the folder must exist before the default files are written
        /// into it, and the files must exist before they are read back into Session. A single try
        /// covers every step, so an exception stops the rest. For example, a connection file that
        /// fails to unprotect leaves Session.Language unset and the screenshot folder uncreated.
        /// </summary>
        public void InitSession()
        {
            try
            {
                if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.ConsoleDataFolder))
                {
                    FolderOp.Create(providerFactory.ProfileFolderProvider.ConsoleDataFolder);
                }

                CheckConnectionFile();
                CheckLanguageFile();

                // The connection details go through the file protector, while the language details
                // below are plain JSON. Each file is read back with the counterpart of the call
                // that wrote it.
                Session.Instance.Connection = fileProtector.UnprotectAndDeserialize<ConnectionBrief>(providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath);
                Session.Instance.Language = new JsonSerializer().DeserializeFromDisk<LanguageBrief>(providerFactory.ProfileFolderProvider.ConsoleLanguageDetailsStoragePath);

                if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.ScreenshotDataFolder))
                {
                    FolderOp.Create(providerFactory.ProfileFolderProvider.ScreenshotDataFolder);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Writes a default ConnectionBrief, protected, only when no connection file exists yet, so
        /// an existing file is never overwritten. Errors are logged, not rethrown.
        /// </summary>
        private void CheckConnectionFile()
        {
            try
            {
                if (FileOp.Exists(providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath))
                {
                    return;
                }

                fileProtector.SerializeAndProtect(new ConnectionBrief(), providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Works like CheckConnectionFile but for the language file, which is written as
        /// unprotected JSON from a default LanguageBrief.
        /// </summary>
        private void CheckLanguageFile()
        {
            try
            {
                if (FileOp.Exists(providerFactory.ProfileFolderProvider.ConsoleLanguageDetailsStoragePath))
                {
                    return;
                }

                new JsonSerializer().SerializeToDisk(new LanguageBrief(), providerFactory.ProfileFolderProvider.ConsoleLanguageDetailsStoragePath);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }
    }
}
