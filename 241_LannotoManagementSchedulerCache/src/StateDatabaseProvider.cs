/*
 * Gives callers database contexts for the state store.
 */
using System;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Management.Scheduler.Cache
{
    public class StateDatabaseProvider : IDatabaseProvider<IStateUow>
    {
        private readonly IBasicFactory<IContext<IStateUow>> factory;

        public StateDatabaseProvider(IBasicFactory<IContext<IStateUow>> factory)
        {
            if (factory == null) { throw new ArgumentNullException("factory"); }
            this.factory = factory;
        }

        /// <summary>
        /// Every read wraps the same context factory in a new Shell, so callers should read it once
        /// per use and keep that Shell.
        /// </summary>
        public Shell<IContext<IStateUow>> DbContext
        {
            get
            {
                return new Shell<IContext<IStateUow>>(this.factory);
            }
        }
    }
}
