/*
 * Keeps activity state as one read-write dictionary of ActivityInfo values keyed by string.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Activity;

namespace Lannoto.Contracts.Interfaces.Activity.Cache
{
    public interface IActivityStateDatabase
    {
        Dictionary<string, ActivityInfo> ActivityState { get; set; }
    }
}
