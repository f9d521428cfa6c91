namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   using System;
   using Common;
   using Data;

   /// <summary>
   /// Defines a resource-independent logging handler
   /// </summary>
   public interface ILogger
   {
      /// <summary>
      /// Create a new log file and write all pending writes 
      /// </summary>
      /// <param name="logFileName">The pending writes buffer until the filename is set</param>
      void CreateNewLogWithFileName(string logFileName);

      /// <summary>
      /// Rename the log file to a different name
      /// </summary>
      /// <param name="newFileName">The new log file name</param>
      void RenameLogFile(string newFileName);

      /// <summary>
      /// Logs a message to the log with the debug severity
      /// </summary>
      /// <param name="message">The message to log</param>
      void Debug(string message);

      /// <summary>
      /// Logs a message to the log with the informational severity
      /// </summary>
      /// <param name="message">The message to log</param>
      void Info(string message);

      /// <summary>
      /// Logs a message to the log with the warning severity
      /// </summary>
      /// <param name="message">The message to log</param>
      void Warning(string message);

      /// <summary>
      /// Logs a message to the log with the error severity
      /// </summary>
      /// <param name="message">The message to log</param>
      /// <param name="ex">An optional exception to log</param>
      void Error(string message, Exception ex = null);

      /// <summary>
      /// Logs a message to the log with the critical severity
      /// </summary>
      /// <param name="message">The message to log</param>
      void Critical(string message);
   }
}
