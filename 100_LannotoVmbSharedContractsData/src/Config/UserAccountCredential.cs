/*
 * Username and password credential. The KnownType attribute lets a NetworkCredential be
 * deserialized wherever this type is declared. Username and Password have private setters, so they
 * change only through the constructor or deserialization.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    [KnownType(typeof(NetworkCredential))]
    public class UserAccountCredential : Credential
    {
        [DataMember]
        public string Username { get; private set; }

        [DataMember]
        public string Password { get; private set; }

        /// <summary>
        /// Is the <see cref="Username"/> and <see cref="Password"/> set in clear text or does it use the <see cref="HashType"/>?
        /// </summary>
        [DataMember]
        public bool PasswordIsClearText { get; set; }
        [DataMember]
        public HashType HashType { get; set; }
        [DataMember]
        public int HashIterations { get; set; }

        /// <summary>
        /// Used by the serializer. It sets the same defaults the other constructor uses when no
        /// optional arguments are given.
        /// </summary>
        public UserAccountCredential()
        {
            this.CredentialType = CredentialTypes.UserAccount;
            this.HashType = HashType.NoHash;
            this.HashIterations = 0;
            this.PasswordIsClearText = true;
        }

        /// <summary>
        /// Optional arguments default to no hashing, zero iterations and clear text. CredentialType
        /// is set here, and derived constructors reassign it afterwards.
        /// </summary>
        public UserAccountCredential(string id, string username, string password, HashType hashtype = HashType.NoHash, int hashiterations = 0, bool passwordcleartext = true) : base(id)
        {
            Username = username;
            Password = password;
            CredentialType = CredentialTypes.UserAccount;
            HashType = hashtype;
            HashIterations = hashiterations;
            PasswordIsClearText = passwordcleartext;
        }

        /// <summary>
        /// Returns only the username, so the password is never part of the string.
        /// </summary>
        public override string ToString()
        {
            return Username;
        }
    }
}
