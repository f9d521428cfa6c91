/*
 * Writes an assembly's name, and its product version when it was loaded from a file, to the trace
 * log, starting from an assembly, a type or an object; also replaces characters not allowed in
 * file names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using Lannoto.Common.Tracing;

namespace Lannoto.Store.Foundation.Providers.Utils
{
	public static class OperationHelpers
	{
		public static void TraceAssembly(Assembly assembly)
		{
			Tracer.Info(String.Format("Assembly:   {0}", assembly.GetName()));

			if (!string.IsNullOrEmpty(assembly.Location))
			{
				var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
				Tracer.Info("Version:    " + fileVersionInfo.ProductVersion);
			}
		}

		public static void TraceAssembly(Type target)
		{
			TraceAssembly(target.Assembly);
		}

		public static void TraceAssembly(Object instance)
		{
			TraceAssembly(instance.GetType());
		}

		public static string SanitizeFilename(this string filename)
		{
			var escapedInvalidFilenameChars = Regex.Escape(new String(Path.GetInvalidFileNameChars()));
			// Trailing dots, with any invalid characters just before them, become one underscore,
			// and every other run of invalid characters becomes one; where ':' is invalid,
			// "a:b..." gives "a_b_".
			var invalidCharactersRegex = string.Format(@"([{0}]*\.+$)|([{0}]+)", escapedInvalidFilenameChars);

			return Regex.Replace(filename, invalidCharactersRegex, "_");
		}
	}
}
