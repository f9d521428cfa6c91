/*
 * Links a platform region's id and display name to one service type and that service's base URL.
 */
namespace WelleRix.Contracts.Dto.PlatformApi
{
  public class PlatformRegionService
  {
    public string              PlatformRegionId          { get; set; }
    public string              PlatformRegionDisplayName { get; set; }
    public PlatformServiceType PlatformServiceType       { get; set; }
    public string              PlatformServiceBaseUrl    { get; set; }
  }
}
