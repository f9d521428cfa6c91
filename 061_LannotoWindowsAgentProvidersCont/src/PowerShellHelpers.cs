/*
 * Wraps a PowerShell instance for running either a named command with parameters or a script text.
 * It logs the command beforehand and each non-null output object afterwards through the given
 * trace source. Callers create the instance with CreateSession and may reuse it for several runs,
 * since the runs clear the queued commands afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    public static class PowerShellHelpers
    {
        /// <summary>
        /// Returns a new instance that the caller owns and must dispose.
        /// </summary>
        public static PowerShell CreateSession(ITraceSource log)
        {
            return PowerShell.Create();
        }

        public static void LogPsOutput(Collection<PSObject> psOutput,
                                       ITraceSource log,
                                       object caller)
        {
            foreach (var outputEntry in psOutput)
            {
                if (outputEntry != null)
                {
                    log.Info(outputEntry.ToString(), caller, nameof(LogPsOutput));
                }
            }
        }

        /// <summary>
        /// Renders parameters for the log line only. An empty value marks a switch written as -Key,
        /// and others appear as Key: Value, each followed by a comma and space, so {Force: "",
        /// Name: "x"} gives -Force, Name: x, .
        /// </summary>
        public static string GetPsParamsAsString(Dictionary<string, string> parameters)
        {
            string paramsAsString = "";
            foreach (var param in parameters)
            {
                if (string.IsNullOrEmpty(param.Value))
                {
                    paramsAsString += "-" + param.Key + ", ";
                }
                else
                {
                    paramsAsString += param.Key + ": " + param.Value + ", ";
                }
            }

            return paramsAsString;
        }

        public static void RunPsCommand(PowerShell psInstance,
                                        string command,
                                        Dictionary<string, string> parameters,
                                        ITraceSource log,
                                        object caller)
        {
            log.Info("Running PowerShell command: " + command + ", parameters: " + GetPsParamsAsString(parameters), caller, nameof(RunPsCommand));

            psInstance.AddCommand(command);
            foreach (KeyValuePair<string, string> param in parameters)
            {
                // A null or empty value adds the key as a switch parameter with no argument,
                // matching how GetPsParamsAsString shows it.
                if (string.IsNullOrEmpty(param.Value))
                {
                    psInstance.AddParameter(param.Key);
                }
                else
                {
                    psInstance.AddParameter(param.Key, param.Value);
                }
            }

            try
            {
                // Invoke errors are logged and then passed on to the caller.
                var psOutput = psInstance.Invoke();
                LogPsOutput(psOutput, log, caller);
            }
            catch (Exception e)
            {
                log.Error("", e, caller, nameof(RunPsCommand));
                throw;
            }
            finally
            {
                // Clearing in finally leaves the instance empty even after a failure; otherwise
                // the next AddCommand would chain onto the old command as a pipeline.
                psInstance.Commands.Clear();
            }
        }

        public static void RunShellCommand(PowerShell psInstance,
                                          string command,
                                          ITraceSource log,
                                          object caller)
        {
            log.Info("Running shell command: " + command, caller, nameof(RunShellCommand));

            // The text runs as a script. Unlike RunPsCommand, exceptions here are not logged and
            // the commands are not cleared when one is thrown.
            psInstance.AddScript(command);
            var psOutput = psInstance.Invoke();
            LogPsOutput(psOutput, log, caller);
            psInstance.Commands.Clear();
        }
    }
}
