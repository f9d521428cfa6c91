/*
 * Checks for and creates local Windows user accounts. AccountExists resolves a name to a SID.
 * CreateLocalAccount saves a new user, then adds it to the Administrators or Users group, and
 * reports any failure as false instead of throwing.
 */
namespace Lannoto.Base.Utilities.Authentication {
    using Lannoto.Base.Errors;
    using Lannoto.Base.Resources;
    using System.DirectoryServices.AccountManagement;
    using System.Security.Principal;

    public static class WindowsUser {
        /// <summary>
        /// Returns false when the name cannot be mapped to a SID, or when the SID it maps to is not
        /// an account SID.
        /// </summary>
        public static bool AccountExists(string name) {

            try {
                SecurityIdentifier userSid = (SecurityIdentifier) new NTAccount(name).Translate(typeof(SecurityIdentifier));
                return userSid.IsAccountSid();
            } catch (IdentityNotMappedException) {
                return false;
            }
        }

        public static bool CreateLocalAccount(string username, string password, string displayName, string description, bool userCannotChangePassword, bool passwordNeverExpires, bool isAdministrator) {
            try {
                // The Machine context targets the local account store, so the account created here
                // is local, not a domain account.
                PrincipalContext principalContext = new PrincipalContext(ContextType.Machine);
                UserPrincipal user = new UserPrincipal(principalContext);
                user.SetPassword(password);
                user.DisplayName = displayName;
                user.Name = username;
                user.Description = description;
                user.UserCannotChangePassword = userCannotChangePassword;
                user.PasswordNeverExpires = passwordNeverExpires;
                user.Save();

                try {
                    // When no group is found, the user stays saved but in no group, and true is
                    // still returned.
                    GroupPrincipal group = GroupPrincipal.FindByIdentity(principalContext, isAdministrator ? "Administrators" : "Users");
                    // If you're running this on a machine with no admin privileges,
                    // this will silently result in a nonadmin user
                    if (group != null) {
                        group.Members.Add(user);
                        group.Save();
                    }
                } catch {
                    // Remove the saved account so that a false result means no account was left behind.
                    user.Delete();
                    // Rethrowing passes control to the outer catch, so the caller receives false.
                    throw;
                }

                return true;

            } catch {
                // Any failure is swallowed here, including one from Save or from the cleanup
                // Delete.
                return false;
            }
        }
    }
}
