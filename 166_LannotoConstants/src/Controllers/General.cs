using System;

namespace Lannoto.Constants.Controllers
{
  /// <summary>
  /// A seed-to-disk copy has no store installation of its own, so its realms are recorded under
  /// this fixed installation id, and the seed import looks them up under the same id.
  /// </summary>
  public static class General
  {
    public static readonly Guid SeedingInstallationId = new Guid("00000000-0000-0000-0000-000000000001");
  }
}
