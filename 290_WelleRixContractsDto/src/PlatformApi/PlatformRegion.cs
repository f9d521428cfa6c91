/*
 * Plain model of a platform region whose three strings start empty rather than null.
 */
namespace WelleRix.Contracts.Dto.PlatformApi
{
    public class PlatformRegion
    {
        public string  Id            { get; set; } = string.Empty;
        public string  DomainPrefix  { get; set; } = string.Empty;
        public string  DisplayName   { get; set; } = string.Empty;
    }
}
