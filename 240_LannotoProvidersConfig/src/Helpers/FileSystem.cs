namespace Lannoto.Providers.Config.Helpers
{
    public static class FileSystem
    {
    }
}
