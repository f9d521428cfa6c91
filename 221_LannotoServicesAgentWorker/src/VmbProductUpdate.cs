namespace Lannoto.Services.Agent.Worker
{
    /// <summary>
    /// The names under which the engine keeps its product-update state in the configuration's
    /// globals.
    /// </summary>
    public enum VmbProductUpdate
    {
        ProductUpdate_LastLicenseCheckedDate
    }
}
