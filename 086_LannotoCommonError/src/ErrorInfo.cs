using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Common.Error
{
	/// <summary>
	/// Holds key for message and possible other arguments.
	/// This assumes that the message is contained as a Resource for the type in resourceTypeFullName.
	/// </summary>
	[DataContract]
	public class ErrorInfo
	{
		[DataMember]
		public string Key
		{
			get
			{
				return key;
			}
			private set
			{
				// Whitespace keys are rejected too, since the suffixed lookups such as Key +
				// "_URL" need a real key.
				if (string.IsNullOrWhiteSpace(value))
					throw new ArgumentNullException();

				key = value;
			}
		}
		private string key;

		[DataMember]
		public string ResourceTypeFullName
		{
			get
			{
				// Derived once from the type, so serialization writes the assembly-qualified name
				// even when built from a Type.
				if (resourceTypeFullName == null && resourceType != null)
					resourceTypeFullName = resourceType.AssemblyQualifiedName;
				return resourceTypeFullName;
			}
			private set
			{
				resourceTypeFullName = value;
			}
		}

		[DataMember]
		public IEnumerable<string> Arguments;

		[DataMember]
		public string DetailMessage;

		[DataMember]
		public FixedErrorInfo FixedErrorInfo;

		/// <summary>
		/// Required for serialization.
		/// </summary>
		private ErrorInfo()
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="key">the key for the message resource</param>
		/// <param name="resourceType">type where the resource is located</param>
		/// <param name="arguments">optional arguments for the message</param>
		public ErrorInfo(string key, Type resourceType, params string[] arguments)
		{
			Key = key;
			ResourceType = resourceType;
			// An empty argument list is stored as null, so the message is used as is without
			// string.Format.
			if (arguments != null && arguments.Length > 0)
				Arguments = arguments;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="key">the key for the message resource</param>
		/// <param name="resourceTypeFullName">AssemblyQualifiedName of the type where the resource is located</param>
		/// <param name="arguments">optional arguments for the message</param>
		public ErrorInfo(string key, string resourceTypeFullName, params string[] arguments)
		{
			Key = key;
			ResourceTypeFullName = resourceTypeFullName;
			if (arguments != null && arguments.Length > 0)
				Arguments = arguments;
		}

		/// <summary>
		/// Constructor for a fixed error info.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="fixedErrorInfo"></param>
		public ErrorInfo(string key, FixedErrorInfo fixedErrorInfo)
		{
			Key = key;
			FixedErrorInfo = fixedErrorInfo;
		}

		private string resourceTypeFullName;
		private Type resourceType;

		public Type ResourceType
		{
			get
			{
				// The type is loaded only when first needed; throwOnError true makes an unknown
				// name throw here rather than return null.
				if (resourceType == null && resourceTypeFullName != null)
					resourceType = Type.GetType(resourceTypeFullName, true);
				return resourceType;
			}
			private set
			{
				// Only the Type constructor uses this setter, so a null type is rejected there.
				resourceType = value ?? throw new ArgumentNullException();
			}
		}

		public override string ToString()
		{
			if (!string.IsNullOrWhiteSpace(DetailMessage))
				return $"{Key}: {DetailMessage}";
			return Key;
		}

		private IResolvedErrorInfo resolvedErrorInfo;

		public IResolvedErrorInfo Resolve(System.Globalization.CultureInfo cultureInfo = null)
		{
			// A fixed info takes precedence over resource lookup; the first call's culture is
			// cached for later calls.
			if (resolvedErrorInfo == null)
				resolvedErrorInfo = (IResolvedErrorInfo)FixedErrorInfo ?? new ResolvedErrorInfo(this, cultureInfo);
			return resolvedErrorInfo;
		}
	}
}
