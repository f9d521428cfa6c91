/*
 * Extends the shared user login credentials with a decryption key used alongside security
 * challenges.
 */
using System.Runtime.Serialization;
using UserLoginCredentials = Lannoto.Contracts.Data.Rest.UserLoginCredentials;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	[DataContract]
	public class SecurityChallengeCredentials : UserLoginCredentials
	{
		[DataMember]
		public string DecryptionKey { get; set; }
	}
}
