namespace AsyncClient
{
    /// <summary>
    /// A mail store reader that the browsing engine drives (169's ESWrapper); nothing calls it
    /// through this interface in the build.
    /// </summary>
    public interface iESWrapper
    {
    }
}
