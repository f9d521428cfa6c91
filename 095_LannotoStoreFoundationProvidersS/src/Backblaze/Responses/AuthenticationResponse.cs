/*
 * Data contract that maps four string fields of a reply onto properties by the camelCase key in
 * each DataMember: a token, an account id and two endpoint URLs.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses
{
  [DataContract]
  internal class AuthenticationResponse
  {
    [DataMember( Name = "authorizationToken" )]
    public string AuthorizationToken
    {
      get; set;
    }

    [DataMember( Name = "accountId" )]
    public string AccountId
    {
      get; set;
    }

    [DataMember( Name = "apiUrl" )]
    public string ApiUrl
    {
      get; set;
    }

    [DataMember( Name = "s3ApiUrl" )]
    public string S3ApiUrl
    {
      get; set;
    }
  }
}
