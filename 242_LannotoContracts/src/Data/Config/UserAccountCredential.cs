using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Username and password credential; NetworkCredential is a known subtype, so it can be
    /// deserialized where this type is declared.
    /// </summary>
    [DataContract]
    [KnownType(typeof(NetworkCredential))]
    public class UserAccountCredential : Credential
    {
        /// <summary>
        /// sets the username
        /// </summary>
        [DataMember]
        public string Username { get; private set; }

        /// <summary>
        /// sets the password
        /// </summary>
        [DataMember]
        public string Password { get; private set; }

        /// <summary>
        /// If the password is encrypted, then this flag will be False
        /// </summary>
        [DataMember]
        public bool PasswordIsClearText { get; set; }
        /// <summary>
        /// In the case of Lannoto 6 servers where the passwords are hashed, we need to store how to decrypt it.
        /// </summary>
        [DataMember]
        public Contracts.Data.Config.HashType HashType { get; set; }

        /// <summary>
        /// In the case of Lannoto 6 servers where the passwords are hashed, we need to store how to decrypt it.
        /// </summary>
        [DataMember]
        public int HashIterations { get; set; }

        /// <summary>
        /// default constructor
        /// </summary>
        public UserAccountCredential()
        {
            // The defaults describe a clear-text password with no hashing.
            CredentialType = CredentialTypes.UserAccount;
            HashType = Contracts.Data.Config.HashType.NoHash;
            HashIterations = 0;
            PasswordIsClearText = true;
        }

        /// <summary>
        /// Parametized constructor
        /// </summary>
        /// <param name="id">id to set</param>
        /// <param name="username">username to set to</param>
        /// <param name="password">password to set</param>
        /// <param name="hashtype">The hash used on the password</param>
        /// <param name="hashiterations">Number of time hash was performed</param>
        public UserAccountCredential(string id, string username, string password, HashType hashtype = HashType.NoHash, int hashiterations = 0, bool passwordcleartext = true)
            : base(id)
        {
            // Username and Password have private setters, so after construction they change only
            // through deserialization.
            Username = username;
            Password = password;
            CredentialType = CredentialTypes.UserAccount;
            HashType = hashtype;
            HashIterations = hashiterations;
            PasswordIsClearText = passwordcleartext;
        }

        /// <summary>
        /// Shows only the username, which keeps the password out of any string output.
        /// </summary>
        public override string ToString()
        {
            return Username; 
        }
    }
}
