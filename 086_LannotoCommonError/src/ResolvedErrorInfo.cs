/*
 * Turns an ErrorInfo key into display text by reading resource strings lazily from a
 * ResourceManager built on the ErrorInfo's resource type. Each property looks up the key plus a
 * fixed suffix, keeps the string in a field after the first read, and formats only the main
 * message with the ErrorInfo arguments. Lookups use the culture passed to the constructor, or the
 * thread's UI culture at construction time.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;

namespace Lannoto.Common.Error
{
	/// <summary>
	/// Implements the tag keys per the local error handling.
	/// This class is not specifically thread safe.
	/// It translates/resolves the keys in the ErrorInfo
	/// to the human readable message and values.
	/// </summary>
	public class ResolvedErrorInfo : IResolvedErrorInfo
	{
		public const string UrlKeySuffix = "_URL";
		public const string SolutionKeySuffix = "_SOL";
		public const string ShowKeySuffix = "_SHOW";
		public const string TechSupportKeySuffix = "_TS";

		/// <summary>
		/// For example, key "E1" gives "E1_URL"; the other derived keys follow the same pattern.
		/// </summary>
		public string UrlKey { get { return ErrorInfo.Key + UrlKeySuffix; } }

		public string SolKey { get { return ErrorInfo.Key + SolutionKeySuffix; } }

		public string ShowKey { get { return ErrorInfo.Key + ShowKeySuffix; } }

		public string TechSupportKey { get { return ErrorInfo.Key + TechSupportKeySuffix; } }

		private readonly CultureInfo culture;
		public readonly ErrorInfo ErrorInfo;

		public ResolvedErrorInfo(ErrorInfo errorInfo, CultureInfo cultureInfo)
		{
			this.ErrorInfo = errorInfo;
			culture = cultureInfo ?? Thread.CurrentThread.CurrentUICulture;
		}

		/// <summary>
		/// Creates and caches the ResourceManager for the error info.
		/// </summary>
		public ResourceManager ResourceManager
		{
			get
			{
				if (resourceManager == null)
					resourceManager = new ResourceManager(ErrorInfo.ResourceType);
				return resourceManager;
			}
		}
		private ResourceManager resourceManager;

		private string message;
		private string url;
		private string solution;
		private string showValue;
		private string techSupportAttr;
		#region ResolvedErrorInfo

		private void LoadString(ref string text, string key, IEnumerable<string> args)
		{
			if (text == null)
			{
				var origString = ResourceManager.GetString(key, culture);
				// A missing resource stays null, and with no arguments the raw string is returned
				// without formatting, so any braces in it are kept literally.
				text = origString == null || args == null || !args.Any() ? origString : string.Format(culture, origString, args.ToArray());
			}
		}

		public string Message
		{
			get
			{
				LoadString(ref message, ErrorInfo.Key, ErrorInfo.Arguments);
				return message;
			}
		}

		public string Url
		{
			get
			{
				LoadString(ref url, UrlKey, null);
				return url;
			}
		}

		public string Solution
		{
			get
			{
				LoadString(ref solution, SolKey, null);
				return solution;
			}
		}

		public bool Show
		{
			get
			{
				LoadString(ref showValue, ShowKey, null);
				// True unless the _SHOW resource is exactly "0", so a missing entry means show.
				return showValue != "0";
			}
		}

		public bool TechSupportEnabled
		{
			get
			{
				LoadString(ref techSupportAttr, TechSupportKey, null);
				// Enabled only when the _TS resource is exactly "1"; a missing entry means
				// disabled.
				return techSupportAttr == "1";
			}
		}

		#endregion ResolvedErrorInfo
	}
}
