/*
 * Sets up a helper service inside a VMware guest and provisions a local guest account that later
 * operations use to authenticate. InitializeServiceOnGuest checks the helper channel and resolves
 * a drop folder with the supplied admin credentials. It then deploys the installer and pings the
 * service. When no account is stored, or the stored one no longer resolves a drop folder, it
 * generates a unique user name and password, has the guest create that account, saves it to config
 * and reloads it into guestAuth. CheckUser, CreateUser and InitCreateUser all reach the guest
 * through PerformGuestServiceOperation on the shared serviceDropFolder field, and the asynchronous
 * entry point runs the same work on a delegate gated by a static ten-slot semaphore that every
 * instance shares.
 */
namespace Lannoto.Providers.Vmware.Guest
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Web.Security;
    using static Lannoto.Contracts.Data.Vmware.GuestHelper;
    using Lannoto.Contracts.Interfaces.Config;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.Vmware;
    using System.Security.Cryptography;
    using Vim25Api;
    using Lannoto.Vmb.SharedContracts.Data.Config;

    public partial class VmwareGuestServiceProvider : IVmwareGuestServiceProvider
    {
        /// <summary>
        /// Static and shared by every instance; used only to fill the random salt in Encrypt.
        /// </summary>
        private static readonly RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();

        /// <summary>
        /// Used to control the amount of threads that can be processing requests.
        /// </summary>
        private static readonly Semaphore Semaphore = new Semaphore(10, 10);
        /// <summary>
        /// Only its ID is read here, and only to pass it back through the completion callback.
        /// </summary>
        private readonly Lannoto.Vmb.SharedContracts.Data.Config.HostBase host;
        /// <summary>
        /// Its VirtualMachineSystemId keys the stored guest credential, and the object itself is
        /// handed to the completion callback.
        /// </summary>
        private readonly Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase vm;

        private readonly IVmwareGuestHelperProvider vmwareGuestHelperProvider;

        private readonly IConfig configProvider;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Credentials of the generated guest account. When both the name and the password are
        /// empty, InitializeServiceOnGuest takes the first-time branch. After a new account is
        /// saved, the field is replaced with what LoadCredentials reads back from config.
        /// </summary>
        private NamePasswordAuthentication guestAuth;

        private readonly GuestOperations guestOperations;
        private readonly SessionManager session;
        /// <summary>
        /// Holds whichever drop folder path was resolved last. CheckUser and CreateUser overwrite
        /// it with the path resolved under admin credentials, and every later guest operation uses
        /// that latest value.
        /// </summary>
        private string serviceDropFolder;
        /// <summary>
        /// Written only through the out parameters of DeployGuestService.
        /// </summary>
        private string guestPath;
        private long pid;

        /// <summary>
        /// Throws before any work starts when callback is null. Otherwise the caller returns at
        /// once, and the outcome arrives later through the callback together with the same guid.
        /// </summary>
        public void InitializeServiceOnGuestAsync(string guestDomain, string guestUsername, string guestPassword, string guid, InitializeServiceCallbackDelegate callback)
        {
            if (callback == null)
            {
                throw new Exception("ALTERR_GUESTPROVIDER_005");
            }

            var stateObject = new StateObject
            {
                callback = callback,
                guid = guid
            };

            // Waits on the shared semaphore, so at most ten initializations run at once across all
            // instances. Exceptions are stored on the state object rather than propagated, so the
            // callback receives them as data.
            Action<string, string, string> action = new Action<string, string, string>((domain, user, pass) =>
            {
                Semaphore.WaitOne();
                try
                {
                    InitializeServiceOnGuest(domain, user, pass);
                    stateObject.Successful = true;
                }
                catch (Exception ex)
                {
                    stateObject.Successful = false;
                    stateObject.ex = ex;
                }
            });
            stateObject.action = action;
            // The completion routine receives stateObject through IAsyncResult.AsyncState.
            action.BeginInvoke(guestDomain, guestUsername, guestPassword, new AsyncCallback(InitializeServiceAsyncCallback), stateObject);
        }

        /// <summary>
        /// EndInvoke completes the delegate call before the state is read. An exception thrown by
        /// the caller's callback is logged and swallowed. The semaphore slot taken in the action is
        /// released only after the callback returns, so the slot stays held for the whole callback.
        /// </summary>
        private void InitializeServiceAsyncCallback(IAsyncResult ar)
        {
            var state = (StateObject)ar.AsyncState;
            state.action.EndInvoke(ar);
            try
            {
                state.callback(state.Successful, state.ex, state.guid, host.ID, vm);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, ex, "Callback threw an exception");
            }
            Semaphore.Release();
        }

        /// <summary>
        /// Throws ALTERR_GUESTPROVIDER_003 for any failure, with the original exception as the
        /// inner one. Both branches deploy and ping with the admin credentials. They differ only in
        /// whether a new account is created unconditionally or only when the stored one cannot
        /// resolve a drop folder.
        /// </summary>
        public void InitializeServiceOnGuest(string guestDomain, string guestUsername, string guestPassword)
        {
            try
            {
                // Check communications channel is operational
                if ( vmwareGuestHelperProvider.CheckServiceStatus( out Exception ex ) == VssAgentStatus.NotApplicable )
                {
                    throw ex;
                }

                Log(MethodBase.GetCurrentMethod().Name, null, "Initializing service on guest");

                // With domain "CORP" and user "admin" the login becomes "CORP\admin". An empty or
                // null domain uses the user name unchanged. CheckUser and CreateUser build the
                // same form.
                var guestAdminAuth = new NamePasswordAuthentication
                {
                    password = guestPassword,
                    username = string.IsNullOrEmpty(guestDomain) ? guestUsername
                    : guestDomain + '\\' + guestUsername
                };

                Log(MethodBase.GetCurrentMethod().Name, null, "admin username is {0}", guestAdminAuth.username);

                Log(MethodBase.GetCurrentMethod().Name, null, "Retrieving drop folder path using admin credentials");
                // A bad login is reported through the out flag, separately from the returned path.
                serviceDropFolder = GetDropFolderPath(guestAdminAuth, out bool invalidCredentials);
                if (invalidCredentials)
                {
                    throw new Exception("ALTERR_GUESTPROVIDER_018");
                }

                // The first-time branch runs only when both the name and the password are empty.
                // If only one of them is empty, the stored-credentials branch runs instead.
                if (string.IsNullOrEmpty(guestAuth.username) && string.IsNullOrEmpty(guestAuth.password))
                {
                    Log(MethodBase.GetCurrentMethod().Name, null, "No guest credentials were stored");

                    Log(MethodBase.GetCurrentMethod().Name, null, "deploying service");
                    // The installer path is resolved against the application's base directory, not
                    // the current working directory.
                    DeployGuestService(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guestvmwaretools\\VmToolsSetup.msi"), guestDomain, guestUsername, guestPassword);


                    Log(MethodBase.GetCurrentMethod().Name, null, "Performing test ping using admin credentials");
                    var pingSuccessful = false;
                    try
                    {
                        // Any exception during the ping counts as a failure. Success requires the
                        // reply to be exactly the ASCII text "OK".
                        var response = guestOperations.PerformGuestServiceOperation(serviceDropFolder, guestAdminAuth, GuestServiceOperation.Ping);
                        pingSuccessful = Encoding.ASCII.GetString(response) == "OK";
                    }
                    catch (Exception)
                    {
                    }

                    if (!pingSuccessful)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, null, "Ping failed");
                        throw new Exception("ALTERR_GUESTPROVIDER_001");
                    }

                    Log(MethodBase.GetCurrentMethod().Name, null, "ping was successful");


                    string username;
                    // Builds "HSU_" plus the first 14 hex digits of a dash-free GUID, giving an
                    // 18-character name. It loops until CheckUser reports that the name is free,
                    // and each CheckUser call re-resolves the drop folder.
                    do
                    {
                        // generate username
                        username = "HSU_" + Guid.NewGuid().ToString("N").Substring(0, 14);

                        Log(MethodBase.GetCurrentMethod().Name, null, "Checking whether generated username exists: {0}", username);
                    } while (CheckUser(guestDomain, guestUsername, guestPassword, username));

                    // create the password
                    var password = Membership.GeneratePassword(128, 100);

                    Log(MethodBase.GetCurrentMethod().Name, null, "Creating user {0}", username);
                    // create user on guest
                    if (!CreateUser(guestDomain, guestUsername, guestPassword, username, password, "Vellarel Guest Account"))
                    {
                        Log(MethodBase.GetCurrentMethod().Name, null, "User was not created successfully");
                        throw new Exception("ALTERR_GUESTPROVIDER_002");
                    }

                    Log(MethodBase.GetCurrentMethod().Name, null, "User was created successfully. Storing local account credentials on guest");
                    // store credentials

                    using (var configUow = configProvider.GetConfigUow(false))
                    {
                        configUow.VmwareGuestCredentials.Set(new Lannoto.Vmb.SharedContracts.Data.Config.VmwareGuestCredential
                        {
                            ID = vm.VirtualMachineSystemId,
                            Username = username,
                            Password = password
                        });
                        configUow.SaveChanges();
                    }

                    // Reloading from config makes guestAuth hold exactly what was persisted, with
                    // nulls mapped to empty strings.
                    guestAuth = LoadCredentials(vm.VirtualMachineSystemId);

                    Log(MethodBase.GetCurrentMethod().Name, null, "Service initialized successfully");
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, null, "Vellarel guest credentials are present in config");

                    Log(MethodBase.GetCurrentMethod().Name, null, "Deploying guest service");
                    DeployGuestService (Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guestvmwaretools\\VmToolsSetup.msi"), guestDomain, guestUsername, guestPassword);

                    Log(MethodBase.GetCurrentMethod().Name, null, "Performing test ping using admin credentials");
                    var pingSuccessful = false;
                    try
                    {
                        var response = guestOperations.PerformGuestServiceOperation(serviceDropFolder, guestAdminAuth, GuestServiceOperation.Ping);
                        pingSuccessful = Encoding.ASCII.GetString(response) == "OK";
                    }
                    catch (Exception)
                    {
                    }

                    if (!pingSuccessful)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, null, "ping was not successful");
                        throw new Exception("ALTERR_GUESTPROVIDER_001");
                    }

                    Log(MethodBase.GetCurrentMethod().Name, null, "attempting to retrieve service drop folder using the stored credentials");
                    // Only a null path triggers creating a new account here; the
                    // invalidCredentials flag is not consulted. A non-null path means the stored
                    // account is accepted as it is.
                    serviceDropFolder = GetDropFolderPath(guestAuth, out invalidCredentials);
                    if (serviceDropFolder == null)
                    {
                        string username;
                        do
                        {
                            // generate username
                            username = "HSU_" + Guid.NewGuid().ToString("N").Substring(0, 14);

                            Log(MethodBase.GetCurrentMethod().Name, null, "Checking whether generated username exists: {0}", username);
                        } while (CheckUser(guestDomain, guestUsername, guestPassword, username));

                        // create the password
                        var password = Membership.GeneratePassword(128, 100);

                        Log(MethodBase.GetCurrentMethod().Name, null, "Creating user {0}", username);
                        // create user on guest
                        if (!CreateUser(guestDomain, guestUsername, guestPassword, username, password, "Vellarel Guest Account"))
                        {
                            Log(MethodBase.GetCurrentMethod().Name, null, "User was not created successfully");
                            throw new Exception("ALTERR_GUESTPROVIDER_002");
                        }

                        Log(MethodBase.GetCurrentMethod().Name, null, "User was created successfully. Storing local account credentials on guest");
                        // store credentials
                        using (var configUow = configProvider.GetConfigUow(false))
                        {
                            configUow.VmwareGuestCredentials.Set(new Lannoto.Vmb.SharedContracts.Data.Config.VmwareGuestCredential
                            {
                                ID = vm.VirtualMachineSystemId,
                                Username = username,
                                Password = password
                            });
                            configUow.SaveChanges();
                        }

                        guestAuth = LoadCredentials(vm.VirtualMachineSystemId);
                    }
                    else
                    {
                        Log(MethodBase.GetCurrentMethod().Name, null, "Service drop folder retrieved successfully. Stored credentials are valid");
                    }

                    Log(MethodBase.GetCurrentMethod().Name, null, "Service initialized successfully");
                }
            }
            catch (Exception ex)
            {
                // The original exception is logged before it is wrapped, so its own error code
                // survives as the inner exception.
                Log(MethodBase.GetCurrentMethod().Name, ex, "An error occurred while initializing service");
                throw new Exception("ALTERR_GUESTPROVIDER_003", ex);
            }
        }

        /// <summary>
        /// Reads the credential keyed by the VM system ID and maps a null name or password to "".
        /// That mapping keeps the emptiness test in InitializeServiceOnGuest reliable.
        /// </summary>
        private NamePasswordAuthentication LoadCredentials(string VirtualMachineDBID)
        {
            using (var configUow = configProvider.GetConfigUow(true))
            {
                var creds = configUow.VmwareGuestCredentials.Get(VirtualMachineDBID);
                return new NamePasswordAuthentication
                {
                    username = creds.Username ?? "",
                    password = creds.Password ?? ""
                };
            }
        }

        /// <summary>
        /// Sends a fresh GUID string to the guest as the SetKey payload. The key is returned only
        /// when the guest answers exactly "OK". For a reply starting with "ERROR", every line after
        /// the first is logged, and any reply other than "OK" throws ALTERR_GUESTPROVIDER_004.
        /// CreateUser uses the returned key as the passphrase for Encrypt.
        /// </summary>
        private string InitCreateUser(GuestAuthentication guestAuth)
        {
            // Create Key
            Log(MethodBase.GetCurrentMethod().Name, null, "Initializing user creation");

            var key = Guid.NewGuid().ToString();
            var responseBytes = guestOperations.PerformGuestServiceOperation(serviceDropFolder, guestAuth, GuestServiceOperation.SetKey, Encoding.ASCII.GetBytes(key));
            var response = Encoding.ASCII.GetString(responseBytes);

            if (response != "OK")
            {
                Log(MethodBase.GetCurrentMethod().Name, null, "An error occurred while performing the action");
                if (response.StartsWith("ERROR"))
                {
                    var errorData = response.Split('\n');
                    for (int i = 1; i < errorData.Length; i++)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, null, errorData[i]);
                    }
                }
                throw new Exception("ALTERR_GUESTPROVIDER_004");
            }

            return key;
        }

        /// <summary>
        /// Uses the generated account in guestAuth, not the admin login. The guest's reply is
        /// ignored.
        /// </summary>
        private void QuitService()
        {
            Log(MethodBase.GetCurrentMethod().Name, null, "Quitting guest service on vm: {0}", vm.VirtualMachineName);

            guestOperations.PerformGuestServiceOperation(serviceDropFolder, guestAuth, GuestServiceOperation.Quit);
            
            Log(MethodBase.GetCurrentMethod().Name, null, "Quit complete");
        }

        /// <summary>
        /// Returns true when the first reply line is "OK" and throws ALTERR_GUESTPROVIDER_004 when
        /// it is "ERROR". Any other reply, including an empty one, means the name is free. Split
        /// always yields at least one element, so the length checks always pass.
        /// </summary>
        private bool CheckUser(string guestDomain, string guestUsername, string guestPassword, string username)
        {
            var guestAuth = new NamePasswordAuthentication
            {
                password = guestPassword,
                username = string.IsNullOrEmpty(guestDomain) ? guestUsername
                    : guestDomain + '\\' + guestUsername
            };

            Log(MethodBase.GetCurrentMethod().Name, null, "Checking whether user exists on guest");
            Log(MethodBase.GetCurrentMethod().Name, null, "admin user: {0}", guestAuth.username);
            Log(MethodBase.GetCurrentMethod().Name, null, "local user to check: {0}", username);

            Log(MethodBase.GetCurrentMethod().Name, null, "Retrieving service drop folder using admin credentials");
            serviceDropFolder = GetDropFolderPath(guestAuth, out bool invalidCredentials);
            if (invalidCredentials)
            {
                throw new Exception("ALTERR_GUESTPROVIDER_018");
            }

            Log(MethodBase.GetCurrentMethod().Name, null, "Executing check");
            var checkResponse = guestOperations.PerformGuestServiceOperation(serviceDropFolder, guestAuth, GuestServiceOperation.CheckUser, Encoding.ASCII.GetBytes(username));

            Log(MethodBase.GetCurrentMethod().Name, null, "Converting response to ASCII");
            var responseLines = Encoding.ASCII.GetString(checkResponse).Split('\n');
            if (responseLines.Length > 0 && responseLines[0] == "OK")
            {
                // Success
                Log(MethodBase.GetCurrentMethod().Name, null, "User {0} exists", username);
                return true;
            }
            if (responseLines.Length > 0 && responseLines[0] == "ERROR")
            {
                Log(MethodBase.GetCurrentMethod().Name, null, "An error occurred while performing the action");
                for (int i = 1; i < responseLines.Length; i++)
                {
                    Log(MethodBase.GetCurrentMethod().Name, null, responseLines[i]);
                }
                throw new Exception("ALTERR_GUESTPROVIDER_004");
            }

            Log(MethodBase.GetCurrentMethod().Name, null, "user {0} does not exist", username);
            return false;
        }

        /// <summary>
        /// Resolves the drop folder with admin credentials and obtains a key from the guest. It
        /// then sends the name, the encrypted password and the full name in a single request. The
        /// result is true on "OK", false on any other first line, and an exception on "ERROR".
        /// </summary>
        private bool CreateUser(string guestDomain, string guestUsername, string guestPassword, string username, string password, string fullName)
        {
            var guestAuth = new NamePasswordAuthentication
            {
                password = guestPassword,
                username = string.IsNullOrEmpty(guestDomain) ? guestUsername
                    : guestDomain + '\\' + guestUsername
            };

            Log(MethodBase.GetCurrentMethod().Name, null, "Creating user on guest");
            Log(MethodBase.GetCurrentMethod().Name, null, "admin user: {0}", guestAuth.username);
            Log(MethodBase.GetCurrentMethod().Name, null, "local user to create: {0}", username);
            Log(MethodBase.GetCurrentMethod().Name, null, "local user to create full name: {0}", fullName);

            Log(MethodBase.GetCurrentMethod().Name, null, "Retrieving service drop folder using admin credentials");
            serviceDropFolder = GetDropFolderPath(guestAuth, out bool invalidCredentials);
            if (invalidCredentials)
            {
                throw new Exception("ALTERR_GUESTPROVIDER_018");
            }

            // Get the key so we can encrypt the password
            var key = InitCreateUser(guestAuth);

            Log(MethodBase.GetCurrentMethod().Name, null, "creating user");
            // The payload is three newline-separated fields. The encrypted password is Base64
            // text, so it cannot contain a newline that would shift the fields.
            var createResponse = guestOperations.PerformGuestServiceOperation(serviceDropFolder, guestAuth, GuestServiceOperation.CreateUser, Encoding.ASCII.GetBytes($"{username}\n{Encrypt(password, key)}\n{fullName}"));

            Log(MethodBase.GetCurrentMethod().Name, null, "Converting response to ASCII");
            var responseLines = Encoding.ASCII.GetString(createResponse).Split('\n');
            if (responseLines[0] == "ERROR")
            {
                Log(MethodBase.GetCurrentMethod().Name, null, "An error occurred while performing the action");
                for (int i = 1; i < responseLines.Length; i++)
                {
                    Log(MethodBase.GetCurrentMethod().Name, null, responseLines[i]);
                }
                throw new Exception("ALTERR_GUESTPROVIDER_004");
            }
            if (responseLines[0] == "OK")
            {
                Log(MethodBase.GetCurrentMethod().Name, null, "User created successfully");
                return true;
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, null, "User not created");
                return false;
            }
        }

        /// <summary>
        /// The invalid-credentials flag comes straight from BuildDropFolderPath.
        /// </summary>
        private string GetDropFolderPath(GuestAuthentication guestAuth, out bool invalidCredentials)
        {
            return guestOperations.BuildDropFolderPath(guestAuth, out invalidCredentials);
        }

        /// <summary>
        /// Encodes the text as UTF-16 and picks a fresh 15-byte salt. Rfc2898DeriveBytes, with its
        /// default settings, derives a 32-byte key and then a 16-byte IV from the same stream. The
        /// output is the Base64 salt followed by the Base64 ciphertext. Fifteen bytes always encode
        /// to exactly 20 characters with no padding, so a reader can split the string at character
        /// 20.
        /// </summary>
        private static string Encrypt(string clearText, string password)
        {
            byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);
            using (Rijndael encryptor = Rijndael.Create())
            {
                byte[] salt = new byte[15];
                rand.GetBytes(salt);
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, salt);
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        // Closing flushes the final padded block before ms.ToArray runs. With
                        // Rijndael's default CBC mode and PKCS7 padding, a 128-character password
                        // becomes 256 bytes, is padded to 272, and encodes to 364 Base64
                        // characters.
                        cs.Close();
                    }
                    clearText = Convert.ToBase64String(salt) + Convert.ToBase64String(ms.ToArray());
                }
            }
            return clearText;
        }

        /// <summary>
        /// Forwards the call to guestOperations, which stores the guest-side path and process ID in
        /// guestPath and pid.
        /// </summary>
        private void DeployGuestService(string pathToExecutable, string domain, string username, string password, bool attemptSmb = false) => guestOperations.DeployGuestService(pathToExecutable, domain, username, password, out guestPath, out pid, false);

        /// <summary>
        /// Formats the text with its arguments, treating a null argument array as empty, and traces
        /// it under a type-and-method label. The exception is attached when present. Nothing is
        /// written when logProvider is null, and only then is the console echo skipped for
        /// interactive sessions.
        /// </summary>
        [DebuggerStepThrough]
        private void Log(string methodName, Exception ex, string text, params object[] obj)
        {
            obj = obj ?? new object[0];
            if (logProvider != null)
            {
                if (ex == null)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), string.Format(text, obj));
                }
                else
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), string.Format(text, obj), ex);
                }

                if(Environment.UserInteractive)
                {
                    Console.WriteLine(text, obj);
                }
            }
        }

        /// <summary>
        /// Travels through BeginInvoke as the async state. It keeps the delegate so EndInvoke can
        /// be called on it, and records the outcome that the action sets and the completion
        /// callback reads.
        /// </summary>
        private class StateObject
        {
            public Action<string, string, string> action;
            public InitializeServiceCallbackDelegate callback;
            public bool Successful;
            public Exception ex;
            public string guid;
        }
    }
}
