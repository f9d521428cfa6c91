/*
 * Login details for a user: a domain, a username and a password. Setting Username also splits out
 * a domain when the value has one, so it writes Domain as well. IsDomainCredential uses Domain to
 * tell domain accounts from local ones.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.CredentialManagement
{
    [DataContract]
    public class UserLoginDetails
    {
        private string _username;

        /// <summary>
        /// Domain is set before Username, and "" has no separator, so all three start as empty
        /// strings.
        /// </summary>
        public UserLoginDetails()
        {
            Domain = "";
            Password = "";
            Username = "";
        }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username
        {
            get { return _username; }
            set
            {
                if (value != null)
                {
                    var indexOfSlashDomain = value.IndexOf("@");
                    if (indexOfSlashDomain > -1)
                    {
                        _username = value.Remove(indexOfSlashDomain);
                        Domain = value.Remove(0, indexOfSlashDomain + 1);
                    }
                    else
                    {
                        indexOfSlashDomain = value.IndexOf("\\");
                        if (indexOfSlashDomain > -1)
                        {
                            _username = value.Remove(0, indexOfSlashDomain + 1);
                            Domain = value.Remove(indexOfSlashDomain);
                        }
                        else
                        {
                            _username = value;
                        }
                    }
                }
                else
                {
                    // Null is stored as it is and Domain is not changed.
                    _username = value;
                }
            }
        }

        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// True only when Domain is not blank and differs, ignoring case, from the machine name. A
        /// domain equal to this machine's name therefore counts as a local account.
        /// </summary>
        public bool IsDomainCredential()
        {
            return !string.IsNullOrWhiteSpace(Domain) && string.Compare(Domain, Environment.MachineName, true) != 0;
        }
    }
}
