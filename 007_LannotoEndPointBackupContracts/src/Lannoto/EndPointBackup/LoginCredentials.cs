/*
 * Carries a user's login as a data contract, splitting a combined name into user and domain
 * whenever Username is assigned. It rebuilds the name on demand in backslash form or
 * user-at-domain form, and reports whether the domain is something other than this machine.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup
{
    [DataContract]
    public class LoginCredentials
    {
        /// <summary>
        /// Backing field for Username; once a domain has been split off, it holds only the user
        /// part.
        /// </summary>
        private string _username;

        [DataMember]
        public string Domain { get; set; }
        [DataMember]
        public string Username
        {
            get { return _username;  }
            set
            {

                //If username is in format DOMAIN\Username or username@domain, we parse it out
                if (value != null)
                {
                    // The '@' form is checked first, so a@b\c splits at the '@' into user a and
                    // domain b\c.
                    var index = value.IndexOf("@");
                    if (index > -1)
                    {
                        //user@domains.com
                        _username = value.Remove(index);
                        Domain = value.Remove(0, index + 1);
                        return;
                    }

                    index = value.IndexOf("\\");
                    if (index > -1)
                    {
                        //domains.com\user
                        _username = value.Remove(0, index + 1);
                        // For example, CORP\alice gives user alice and domain CORP. A plain name
                        // falls through and leaves Domain unchanged.
                        Domain = value.Remove(index);
                        return;
                    }
                }

                _username = value;
            }
        }
        [DataMember]
        public LannotoEncryptedString Password { get; set; }

        public LoginCredentials()
        {
            Domain = "";
            // Password is a LannotoEncryptedString, so this assignment relies on its conversion
            // from string.
            Password = "";
            // Domain is already set, and an empty name contains no separator, so this assignment
            // leaves Domain empty.
            Username = "";
        }

        public string SamAccountName
        {
            // With an empty Domain this still adds the backslash, giving \alice.
            get { return Domain + "\\" + Username; }
        }

        public string Upn
        {
            get
            {
                // Without a domain this returns the bare name instead of alice@.
                if (string.IsNullOrWhiteSpace(Domain))
                {
                    return Username;
                }
                return Username + "@" + Domain;
            }
        }

        public bool IsDomainCredential()
        {
            // True only when Domain is non-blank and differs from this machine's name, ignoring
            // case.
            return !string.IsNullOrWhiteSpace(Domain) && string.Compare(Domain, Environment.MachineName, true) != 0;
        }
    }
}
