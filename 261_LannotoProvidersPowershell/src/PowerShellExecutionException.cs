/*
 * Exception that records the text of the PowerShell command that failed, alongside its message and
 * an optional inner exception.
 */
using System;

namespace Lannoto.Providers.Powershell
{
	public class PowerShellExecutionException : Exception
	{
		public string Command { get; }

		public PowerShellExecutionException(string command, string message)
			: base(message)
		{
			Command = command;
		}

		public PowerShellExecutionException(string command, string message, Exception innerException)
			: base(message, innerException)
		{
			Command = command;
		}
	}
}
