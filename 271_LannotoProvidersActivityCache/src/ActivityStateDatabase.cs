/*
 * Holds the in-memory activity cache, a dictionary created empty and keyed by job ID, which the
 * repository reads and changes in place.
 */
using Lannoto.Contracts.Data.Activity;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using System.Collections.Generic;

namespace Lannoto.Providers.Activity.Cache
{
    public class ActivityStateDatabase : IActivityStateDatabase
    {
        public Dictionary<string, ActivityInfo> ActivityState { get; set; }

        public ActivityStateDatabase()
        {
            ActivityState = new Dictionary<string, ActivityInfo>();
        }
    }
}
