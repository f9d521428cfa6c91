// Stand-in for the VMware SSO token service binding (STSService): the answer to a token request,
// carrying the issued SAML token as XML.
namespace vmware.sso
{
    using System.Xml;

    public class RequestSecurityTokenResponseType
    {
        public string TokenType { get; set; }

        public XmlElement RequestedSecurityToken { get; set; }
    }
}
