#region

using Lannoto.Contracts.Interfaces.HostManagement;
using System.DirectoryServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

#endregion

namespace Lannoto.Providers.HostManagement
{
    public class ActiveDirectoryProvider: IActiveDirectory
    {
        #region IActiveDirectory Members

        public bool CreateActiveDirectoryUserAccount(string userName, string password, string authDomain, string authUserName, string authPassword)
        {
            string adminUserName = string.IsNullOrEmpty(authDomain) ? authUserName : string.Format("{0}\\{1}", authDomain, authUserName);

            // RootDSE is read first to learn defaultNamingContext, such as "DC=corp,DC=local",
            // which is then appended to "cn=Users," to find the container for new accounts.
            var entry1 = new DirectoryEntry("LDAP://RootDSE", adminUserName, authPassword);
            string domainName = entry1.Properties["defaultNamingContext"].Value.ToString();

            entry1.Dispose();
            using (var entry = new DirectoryEntry("LDAP://cn=Users," + domainName, adminUserName, authPassword))
            {
                const int UF_NORMAL_ACCOUNT = 0x00000200;
                const int UF_DONT_EXPIRE_PASSWD = 0x10000;
                const int UF_PASSWD_NOTREQD = 0x00000020;


                // The user name is escaped only for the CN; sAMAccountName below stores it
                // unescaped.
                using (var aduser = entry.Children.Add("CN=" + EscapeRdnValue(userName), "user"))
                {
                    aduser.Properties["sAMAccountName"].Value = userName;
                    // The first commit sets password-not-required so the object can be saved
                    // before any password exists. That flag is cleared further down, but only once
                    // SetPassword has succeeded.
                    aduser.Properties["userAccountControl"].Value = UF_NORMAL_ACCOUNT |
                        UF_PASSWD_NOTREQD | UF_DONT_EXPIRE_PASSWD;
                    aduser.CommitChanges();
                    Thread.Sleep(2000);
                    try
                    {
                        aduser.Invoke("SetPassword", password);
                        aduser.CommitChanges();
                    }
                    catch
                    {
                        // If setting the password fails, the object that was just created is
                        // removed so that no account is left without a password, and the original
                        // exception is rethrown.
                        entry.Children.Remove(aduser);
                        throw;
                    }
                    Thread.Sleep(2000);
                    aduser.Properties["userAccountControl"].Value = UF_NORMAL_ACCOUNT | UF_DONT_EXPIRE_PASSWD;
                    aduser.CommitChanges();
                    entry.Close();
                    entry.Dispose();
                    aduser.Close();
                    aduser.Dispose();
                }
            }
            // This is reached only when every commit succeeded, so failures show up as exceptions
            // and never as a false result.
            return true;
        }

        public bool IsUserInDomain(string userName, string domain, string authDomain, string authUserName, string authPassword, out string message)
        {
            {
                message = "";
                try
                {
                    string userPath = string.Format("WinNT://{0}/{1},user", domain, userName);
                    string adminUserName = string.IsNullOrEmpty(authDomain) ? authUserName : string.Format("{0}\\{1}", authDomain, authUserName);
                    var entry = new DirectoryEntry(userPath, adminUserName, authPassword);
                    // Reading Guid forces the bind. A missing user or domain, or rejected
                    // credentials, throws here, and the exception text is returned with false.
                    System.Guid guid = entry.Guid;
                    return true;
                }
                catch (System.Exception exc)
                {
                    message = exc.Message;
                    return false;
                }
            }
        }

        public string GetCurrentDomain()
        {
            string domain = "";
            // "CORP\alice" splits into two parts and gives "CORP". A name with no backslash gives
            // one part, so the result stays empty.
            string[] data = WindowsIdentity.GetCurrent().Name.Split(new[] { "\\" }, System.StringSplitOptions.RemoveEmptyEntries);
            if (data.Length == 2)
            {
                domain = data[0];
            }

            return domain;
        }

        public void SetSecurity(string userName, string fileName, FileSystemRights rights, AccessControlType controlType)
        {
            var dInfo = new DirectoryInfo(fileName);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            // Two rules are added, one inherited by subfolders and one by files, so that together
            // the given rule applies to the user over the whole tree.
            dSecurity.AddAccessRule(new FileSystemAccessRule(userName, rights, 
                InheritanceFlags.ContainerInherit, PropagationFlags.None, controlType));
            dSecurity.AddAccessRule(new FileSystemAccessRule(userName, rights, 
                InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));
            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Puts a backslash before characters that are special in a distinguished-name value, so
        /// "Smith, J" becomes "Smith\, J". A '#' is escaped only at the start, and a space only at
        /// either end.
        /// </summary>
        private static string EscapeRdnValue(string value)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == ',' || c == '+' || c == '"' || c == '\\' || c == '<' || c == '>' || c == ';' || c == '=' ||
                    (c == '#' && i == 0) || (c == ' ' && (i == 0 || i == value.Length - 1)))
                {
                    sb.Append('\\');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        #endregion
    }
}
