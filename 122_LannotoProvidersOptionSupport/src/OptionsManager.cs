/*
 * Caches one options component per requested type. The Inception fetches it on the first request,
 * and it stays cached until Release, which releases every cached wrapper and empties the cache.
 */
using System;
using System.Collections.Generic;

using Lannoto.Common.Castle;
using Lannoto.Common.Error;
using Lannoto.Common.Utils;
using Lannoto.Store.Operation.Genesis;
using Castle.Windsor;

namespace Lannoto.Providers.OptionSupport
{
    using Lannoto.Store.Contracts.OptionSupport;

    public class OptionsManager : Releasable
    {
        private readonly Inception inception;
        private readonly Dictionary<Type, IComponentWrapper<IOptions>> options = new Dictionary<Type, IComponentWrapper<IOptions>>();

        public OptionsManager(Inception inception)
        {
            // A null Inception is rejected here, so GetOption can use the field without a check.
            this.inception = inception ?? throw new ArgumentNullException();
        }

        public T GetOption<T>() where T : class, IOptions
        {
            lock (this.options)
            {
                // Lookup and insert both happen under the same lock, so two threads asking for the
                // same type cause one fetch and share one wrapper.
                if (!this.options.TryGetValue(typeof(T), out IComponentWrapper<IOptions> o))
                {
                    o = this.inception.GetOptions<T>(false);
                    this.options.Add(typeof(T), o);
                }

                return (T)o.Component;
            }
        }

        public override void Release()
        {
            lock (this.options)
            {
                var aggregator = new Aggregator();
                foreach (KeyValuePair<Type, IComponentWrapper<IOptions>> pair in this.options)
                {
                    try
                    {
                        ((IReleasable)pair.Value).Release();
                    }
                    catch (Exception ex)
                    {
                        aggregator.Add(ex);
                    }
                }

                // The cache is cleared even when some releases failed, and collected exceptions
                // are raised only afterwards; a later GetOption fetches fresh components.
                this.options.Clear();
                aggregator.ThrowIfAny(false);
            }
        }
    }
}
