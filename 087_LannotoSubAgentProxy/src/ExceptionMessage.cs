namespace Lannoto.SubAgent.Proxy
{
  public static class ExceptionMessage
  {
    /// <summary>
    /// Indicates that the NTLM handshake worked with the user Windows credentials but the user isn't a local administrator
    /// </summary>
    public static string IncorrectWindowsUsernameOrPassword = @"Incorrect Windows Username or Password";
    /// <summary>
    /// Indicates that  we failed to login using the built-in lannoto user that we create as a result of an error in the NTLM handshake using built-in user
    /// </summary>
    public static string IncorrectLannotoUsernameOrPassword = @"Incorrect Lannoto Username or Password";
    /// <summary>
    /// Indicates that the NTLM handshake worked with the user Windows credentials but the system could not determine local administrator status
    /// </summary>
    public static string UnabletoCheckAdminCredentials = @"Unable to check admin credentials";
  }
}
