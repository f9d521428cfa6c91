/*
 * Holds an RSA public key as a string modulus and a string exponent.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    public class RsaParameterBrief
    {
        public string Modulus { get; set; }
        public string Exponent { get; set; }
    }
}
