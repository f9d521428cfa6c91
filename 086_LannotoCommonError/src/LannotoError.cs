using System;
using System.Globalization;

namespace Lannoto.Common.Error
{
	/// <summary>
	/// Helper class to construct an Exception with a ErrorInfo and, optionally, an inner Exception.
	/// </summary>
	public class LannotoError : Exception, IResolvedErrorInfo
	{
		public readonly ErrorInfo ErrorInfo;
		private IResolvedErrorInfo cachedResolvedErrorInfo;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="errorInfo">holds the error info to be attached to the created exception.</param>
		public LannotoError(ErrorInfo errorInfo)
			: this(errorInfo, null)
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="errorInfo">holds the error info to be attached to the created exception.</param>
		/// <param name="innerException">should there be an existing inner exception</param>
		public LannotoError(ErrorInfo errorInfo, Exception innerException)
			: base(errorInfo?.Key ?? string.Empty, innerException)
		{
			// Stores the info in Data as well, so AllErrorInfos finds it on this exception like on
			// any other exception.
			this.Add(errorInfo);
			this.ErrorInfo = errorInfo;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="key">the key for the message resource</param>
		/// <param name="resourceType">type where the resource is located</param>
		/// <param name="arguments">optional arguments for the message</param>
		public LannotoError(string key, Type resourceType, params string[] arguments)
			: this(new ErrorInfo(key, resourceType, arguments))
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="key">the key for the message resource</param>
		/// <param name="resourceType">type where the resource is located</param>
		/// <param name="innerException">should there be an existing inner exception</param>
		/// <param name="arguments">optional arguments for the message</param>
		public LannotoError(string key, Type resourceType, Exception innerException, params string[] arguments)
			: this(new ErrorInfo(key, resourceType, arguments), innerException)
		{
		}

		/// <summary>
		/// Cache the resolved error info.
		/// This should only be called before any threads have called the resolved info properties.
		/// To ensure threadsafety.
		/// </summary>
		/// <param name="cultureInfo"></param>
		public void Resolve(CultureInfo cultureInfo = null)
		{
			// The first culture wins; later calls with a different culture return the cached
			// result unchanged.
			if (cachedResolvedErrorInfo == null)
				cachedResolvedErrorInfo = this.ErrorInfo.Resolve(cultureInfo);
		}

		/// <summary>
		/// Resolves lazily on first read with the current UI culture unless Resolve was called
		/// earlier with another culture.
		/// </summary>
		public IResolvedErrorInfo ResolvedErrorInfo
		{
			get
			{
				Resolve();
				return cachedResolvedErrorInfo;
			}
		}

		/// <summary>
		/// The resolved exception message. Specifically as looked up.
		///
		/// This is the message built-in to Exception, of course.
		/// We override it here to ensure it's always the resolved error info message.
		/// </summary>
		public override string Message
		{
			get
			{
				string result = null;
				try
				{
					// Falls back to the key when resolving yields no message, e.g. a missing
					// resource gives "SomeKey" instead of blank.
					result = this.ResolvedErrorInfo?.Message ?? this.ErrorInfo?.Key;
				}
				catch (Exception ex)
				{
					Tracing.Tracer.Warn("Failed to resolve: " + this.ErrorInfo?.Key, ex, this, "Message");
				}
				// Never returns null, since callers and the base Exception expect text.
				return result ?? string.Empty;
			}
		}

		#region IResolvedErrorInfo

		/// <summary>
		/// Provides a "standard" way to get the Url.
		/// </summary>
		public override string HelpLink
		{
			get
			{
				return this.Url;
			}
		}

		public string Url
		{
			get
			{
				string result = null;
				try
				{
					result = this.ResolvedErrorInfo?.Url;
				}
				catch (Exception ex)
				{
					Tracing.Tracer.Warn("Failed to resolve: " + this.ErrorInfo?.Key, ex, this, "Url");
				}
				return result ?? string.Empty;
			}
		}

		public string Solution
		{
			get
			{
				string result = null;
				try
				{
					result = this.ResolvedErrorInfo?.Solution;
				}
				catch (Exception ex)
				{
					Tracing.Tracer.Warn("Failed to resolve: " + this.ErrorInfo?.Key, ex, this, "Solution");
				}
				return result ?? string.Empty;
			}
		}

		/// <summary>
		/// Defaults to true, so an error is displayed when its flag cannot be resolved.
		/// </summary>
		public bool Show
		{
			get
			{
				bool result = true;
				try
				{
					result = this.ResolvedErrorInfo?.Show ?? true;
				}
				catch (Exception ex)
				{
					Tracing.Tracer.Warn("Failed to resolve: " + this.ErrorInfo?.Key, ex, this, "Show");
				}
				return result;
			}
		}

		/// <summary>
		/// Defaults to false, so tech support stays off when its flag cannot be resolved.
		/// </summary>
		public bool TechSupportEnabled
		{
			get
			{
				bool result = false;
				try
				{
					result = this.ResolvedErrorInfo?.TechSupportEnabled ?? false;
				}
				catch (Exception ex)
				{
					Tracing.Tracer.Warn("Failed to resolve: " + this.ErrorInfo?.Key, ex, this, "TechSupportEnabled");
				}
				return result;
			}
		}

		#endregion IResolvedErrorInfo

		/// <summary>
		/// Null only when the error was built with a null ErrorInfo.
		/// </summary>
		public string Key { get { return this.ErrorInfo?.Key; } }
	}
}
