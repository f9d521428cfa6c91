/*
 * Bit flags that select optional component tracing and cloud provider installs.
 */
using System;

namespace Lannoto.Store.Operation.Genesis
{
	[Flags]
	public enum InceptionOptionalFeatures
	{
		None = 0,
		ComponentTracing = 1 << 0,
		AzureLocation = 1 << 1,
		S3Location = 1 << 2
	}
}
