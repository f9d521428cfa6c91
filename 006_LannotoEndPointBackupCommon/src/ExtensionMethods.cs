namespace Lannoto.EndPointBackup.Common
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// A copy made through JSON (the Windows agent's DeepClone): only what Json.NET serialises
        /// is copied.
        /// </summary>
        public static T DeepClone<T>(this T source) => Lannoto.WindowsAgent.Common.ExtensionMethods.DeepClone(source);
    }
}
