/*
 * Credential for S3-compatible storage. The keys have private setters, so they can only be set by
 * the constructor or the serializer. Both constructors default to no hashing, zero iterations and
 * a clear-text access key.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
	[DataContract]
	public class S3AccountCredential : Credential
	{
		[DataMember]
		public string AccessKey { get; private set; }

		[DataMember]
		public string SecretAccessKey { get; private set; }

        /// <summary>
        /// Is the <see cref="AccessKey"/> set in clear text or does it use the <see cref="HashType"/>?
        /// </summary>
		[DataMember]
		public bool AccessKeyIsClearText { get; set; }

		[DataMember]
		public HashType HashType { get; set; }

		[DataMember]
		public int HashIterations { get; set; }

		public S3AccountCredential(string id, string accessKey, string secretAccessKey, HashType hashtype = HashType.NoHash, int hashiterations = 0, bool accessKeyIsClearText = true) : base(id)
		{
			AccessKey = accessKey;
			SecretAccessKey = secretAccessKey;
			CredentialType = CredentialTypes.S3Account;
			HashType = hashtype;
			HashIterations = hashiterations;
			AccessKeyIsClearText = accessKeyIsClearText;
		}

		public S3AccountCredential()
		{
			CredentialType = CredentialTypes.S3Account;
			HashType = HashType.NoHash;
			HashIterations = 0;
			AccessKeyIsClearText = true;
		}

		/// <summary>
		/// Returns only the credential type name, so neither key appears in the string.
		/// </summary>
		public override string ToString()
		{
			return CredentialType.ToString();
		}
	}
}
