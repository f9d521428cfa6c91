/*
 * Empty abstract data-contract base for a job's preloaded config.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public abstract class BasePreloadedConfig
    {
    }
}
