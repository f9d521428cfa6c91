/*
 * Logs messages at five severity levels into a named log file that callers can start anew or
 * rename; only Error accepts an exception.
 */
using System;



namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    public interface ILogger
    {
        void CreateNewLogWithFileName(string logFileName);
        void RenameLogFile(string newFileName);

        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message, Exception ex = null);
        void Critical(string message);
    }
}
