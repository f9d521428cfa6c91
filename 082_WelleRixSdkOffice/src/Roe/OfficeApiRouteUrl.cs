namespace WelleRix.Sdk.Office.Roe
{
    /// <summary>
    /// Route templates for the calls made by URL rather than by call identifier; {0} is the
    /// regional base address.
    /// </summary>
    internal static class OfficeApiRouteUrl
    {
        public const string Office365Discovery = "{0}/api/sid1/mail/office/discovery";
    }
}
