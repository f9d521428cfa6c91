/*
 * Builds one PowerShell command through chained calls that store named parameters, switch
 * parameters, an optional replacement error message and an error-suppression flag, then runs it.
 * Each Execute variant passes its invoke call as a delegate to ExecuteWithErrorHandling, which
 * creates a new PowerShell instance, adds the command and stored parameters, runs the delegate and
 * then checks for errors. Execution only reads the stored state, so one builder can be run more
 * than once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Lannoto.Common.Tracing;

namespace Lannoto.Providers.Powershell
{
	public class PowershellCommandBuilder
	{
		private readonly string _command;
		private readonly Dictionary<string, object> _keyValParams;
		private readonly HashSet<string> _noValParams;
		private string _errorMsg;
		private bool _suppressPowershellErrors;

		private PowershellCommandBuilder(string command)
		{
			_command = command;
			// Keys are case-insensitive, so "Name" and "name" are the same parameter.
			_keyValParams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			_noValParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}

		public static PowershellCommandBuilder CreateCommand(string command)
		{
			return new PowershellCommandBuilder(command);
		}

		public PowershellCommandBuilder AddParameter(string name, object value)
		{
			// The indexer replaces an earlier value for the same name instead of throwing.
			_keyValParams[name] = value;
			return this;
		}

		public PowershellCommandBuilder AddParameter(string name)
		{
			_noValParams.Add(name);
			return this;
		}

		public PowershellCommandBuilder WithError(string errorMsg)
		{
			_errorMsg = errorMsg;
			return this;
		}

		public PowershellCommandBuilder SuppressPowershellErrors()
		{
			_suppressPowershellErrors = true;
			return this;
		}

		public Collection<PSObject> Execute()
		{
			return ExecuteWithErrorHandling(ps => ps.Invoke());
		}

		public Collection<T> Execute<T>()
		{
			return ExecuteWithErrorHandling(ps => ps.Invoke<T>());
		}

		public void ExecuteWithoutOutput()
		{
			ExecuteWithErrorHandling(ps => ps.Invoke());
		}

		public Collection<PSObject> ExecuteWithInput(System.Collections.IEnumerable inputObjects)
		{
			return ExecuteWithErrorHandling(ps => ps.Invoke(inputObjects));
		}

		public Collection<PSObject> ExecuteWithInput(object inputObject)
		{
			// Wrapping in an array makes the object a single pipeline input item.
			return ExecuteWithInput(new object[] {inputObject});
		}

		private T ExecuteWithErrorHandling<T>(Func<PowerShell, T> operation)
		{
			Tracer.Info("Executing PowerShell command: " + _command, this, "ExecuteWithErrorHandling");
			
			try
			{
				using (var ps = PowerShell.Create())
				{
					ps.AddCommand(_command);
					
					foreach (var keyValParam in _keyValParams)
					{
						ps.AddParameter(keyValParam.Key, keyValParam.Value);
					}
					foreach (string noValParam in _noValParams)
					{
						ps.AddParameter(noValParam);
					}

					// Output is taken before the error check, so suppressed runs still return
					// whatever the command produced.
					T result = operation(ps);

						if (ps.HasErrors())
					{
						string errorMsg = PowershellUtility.FormatErrorMessages(ps.Streams.Error);
						Tracer.Error("PowerShell command '" + _command + "' had errors: " + errorMsg, this,
							"ExecuteWithErrorHandling");

						// Precedence: suppression first, then the custom message, then the
						// formatted PowerShell errors.
						if (_suppressPowershellErrors)
						{
							return result;
						}
						if (_errorMsg != null)
						{
							throw new PowerShellExecutionException(_command, _errorMsg);
						}
						throw new PowerShellExecutionException(_command, errorMsg);
					}

					return result;
				}
			}
			catch (Exception ex) when (!(ex is PowerShellExecutionException))
			{
				Tracer.Error("Exception executing PowerShell command '" + _command + "'", ex, this, "ExecuteWithErrorHandling");
				
				if (_errorMsg != null)
				{
					throw new Exception(_errorMsg, ex);
				}
				// A bare throw keeps the original stack trace when no custom message is set.
				throw;
			}
		}

	}
}
