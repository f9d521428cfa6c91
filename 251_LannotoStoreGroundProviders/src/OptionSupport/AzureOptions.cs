/*
 * Holds the network timeout and retry count as data-contract options. The timeout defaults to the
 * Azure SDK's default retry network timeout and retries default to five. A non-positive timeout or
 * a negative retry count is rejected.
 */
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;
using System;
using System.Runtime.Serialization;
using Azure.Core;

namespace Lannoto.Store.Ground.Providers.OptionSupport;

[DataContract]
public class AzureOptions : BaseOptions, IAzureOptions
{
    [DataMember]
    public TimeSpan NetworkTimeout { get; set; }

    [DataMember]
    public int MaxRetries { get; set; }

    protected override void Initialize()
    {
        base.Initialize();
        NetworkTimeout = ClientOptions.Default.Retry.NetworkTimeout;
        MaxRetries = 5;
    }

    protected override void Validate()
    {
        base.Validate();
        CheckGreaterThan(NetworkTimeout, TimeSpan.Zero, nameof(NetworkTimeout));
        CheckGreaterThanOrEqual(MaxRetries, 0, nameof(MaxRetries));
    }
}
