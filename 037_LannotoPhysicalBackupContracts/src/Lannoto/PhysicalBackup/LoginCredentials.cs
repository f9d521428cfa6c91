using Lannoto.PhysicalBackup.Contracts.Data;
using System;
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup
{
    /// <summary>
    /// Username is declared after Domain and has a setter that overwrites Domain, so the order in
    /// which a serializer fills these two members decides which Domain value is kept.
    /// </summary>
    [DataContract]
    public class LoginCredentials
    {
        private string _username;
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username
        {
            get => _username;
            set
            {
                // A null value skips both splits and is stored as null; Domain is left as it was.
                if (value != null)
                {
                    // check if a domain name is provided in the username
                    //      this format :username@Domain
                    int atIndex = value.IndexOf("@");
                    // The '@' form is checked first, so "a@b\c" gives user "a" and domain "b\c".
                    if (atIndex > -1)
                    {
                        // username only
                        _username = value.Remove(atIndex);
                        // domain only
                        Domain = value.Remove(0, atIndex + 1);
                        // Return so the whole string is not stored as the username below.
                        return;
                    }

                    // check if a domain name is provided in the username
                    //      this format Domain\username
                    atIndex = value.IndexOf(@"\");
                    // Example: "CORP\alice" gives Domain "CORP" and Username "alice".
                    if (atIndex > -1)
                    {
                        // username only
                        _username = value.Remove(0, atIndex + 1);
                        // domain only
                        Domain = value.Remove(atIndex);
                        return;
                    }
                }
                _username = value;
            }
        }

        [DataMember]
        public LannotoEncryptedString Password { get; set; }

        /// <summary>
        /// Username is assigned through its setter; "" has no separator, so Domain keeps the "" set
        /// just above.
        /// </summary>
        public LoginCredentials()
        {
            Domain = "";
            Password = (LannotoEncryptedString)"";
            Username = "";
        }

        /// <summary>
        /// gets if the login credentials is for a domain user
        /// </summary>
        /// <returns></returns>
        public bool IsDomainCredential()
        {
            // A domain equal to the local machine name, compared ignoring case, counts as a local
            // account.
            return !string.IsNullOrWhiteSpace(Domain) && string.Compare(Domain, Environment.MachineName, true) != 0;
        }

        /// <summary>
        /// gets the username in the format of
        ///     Domain\Username
        /// </summary>
        public string SamAccountName => $@"{Domain}\{Username}";

        /// <summary>
        /// gets the username in the format of
        ///     Username@Domain
        /// </summary>
        public string Upn => string.IsNullOrWhiteSpace(Domain) ? Username : $@"{Username}@{Domain}";
    }
}
