/*
 * Two log levels, Normal (0) and Debug (1), nested in LoggingTypes.
 */
namespace Lannoto.Contracts.Data.Logging
{
	public class LoggingTypes
	{
		public enum LogLevel
		{
			Normal = 0,
			Debug = 1
		}
	}
}
