namespace Lannoto.Common.Utils
{
    /// <summary>
    /// Characters that log lines put between words (the offsite server's service, 159, writes its
    /// temp folder clean-up lines with them).
    /// </summary>
    public static class Strings
    {
        public const string NonBreakingSpace = "\u00A0";
    }
}
