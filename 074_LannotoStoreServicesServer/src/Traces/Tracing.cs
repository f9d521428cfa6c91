/*
 * Writes a startup banner to a trace source: two blank lines, a row of asterisks, and the source's
 * name. A second row of asterisks follows, carrying a property map of local and UTC time, time
 * zone, culture, operating system, and the executing assembly's name and product version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Store.Services.Server.Traces
{
	internal static class Tracing
	{
		public static void RenderAssembly(Assembly assembly, IDictionary<string, object> props)
		{
			var displayName = assembly.GetName().ToString();
			// Location is empty for assemblies without a file on disk, so the file version lookup
			// is skipped and only the assembly name is recorded.
			if (!string.IsNullOrEmpty(assembly.Location))
			{
				var versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
				displayName += $" (ProductVersion {versionInfo.ProductVersion})";
			}
			// Dictionary.Add throws on a duplicate key, so a map that already holds an Assembly
			// entry cannot be passed in.
			props.Add("Assembly", displayName);
		}

		private const string HorizontalLine =
			"****************************************************************************************************";

		public static void InitTracer(ITraceSource tracer)
		{
			var now = DateTimeOffset.Now;
			var executingAssembly = Assembly.GetExecutingAssembly();
			var props = new Dictionary<string, object>();

			props.Add("Local time", now);
			props.Add("UTC time", now.UtcDateTime);

			// NOTE: Local time zone is irrelevant in tracing infrastructure due to the use of DateTimeOffset - this is for illustration only
			var timeZone = TimeZoneInfo.Local;
			if (timeZone.IsDaylightSavingTime(now))
			{
				props.Add("Timezone", $"{timeZone.DaylightName} (DST)");
			}
			else
			{
				props.Add("Timezone", $"{timeZone.StandardName} (Standard)");
			}

			var culture = CultureInfo.CurrentCulture;
			props.Add("Culture",
				$"{culture.DisplayName} ({culture.Name}/{culture.ThreeLetterISOLanguageName}/{culture.ThreeLetterWindowsLanguageName}/{culture.LCID})");

			props.Add("OS", $"{Environment.OSVersion}");

			RenderAssembly(executingAssembly, props);

			tracer.Info(string.Empty);
			tracer.Info(string.Empty);
			tracer.Info(HorizontalLine);
			tracer.Info(tracer.Name);
			tracer.Info(HorizontalLine, props);
		}
	}
}
