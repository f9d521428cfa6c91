/*
 * Picks which Windsor handler serves TService by resolving a TContext from the same container and
 * asking a subclass predicate which registered handler fits that context. HasOpinionAbout makes
 * Windsor consult SelectHandler only for TService, and only while a context can be resolved. Every
 * context resolved here is released again after use. SelectHandler returns null to leave the
 * choice to Windsor, except when several handlers match and the default marker does not settle it;
 * in that case it throws.
 */
using Lannoto.Common.Tracing;
using Castle.MicroKernel;
using Castle.MicroKernel.Facilities;
using Castle.MicroKernel.Releasers;
using Castle.Windsor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Store.Kernel.IOC
{
    /// <typeparam name="TService">Service type for which to resolve</typeparam>
    /// <typeparam name="TContext">Containing service for matching</typeparam>
    public abstract class ContextHandlerSelector<TService, TContext> : IHandlerSelector
    {
        /// <summary>
        /// Used both to resolve the context and to release it, so each context goes back to the
        /// container it came from.
        /// </summary>
        private readonly IWindsorContainer container;

        protected ContextHandlerSelector(IWindsorContainer container)
        {
            this.container = container ?? throw new ArgumentNullException("container");
        }

        /// <summary>
        /// An InvalidOperationException from Resolve means "no context available": the method
        /// returns false and sets context to default. Other exception types propagate to the
        /// caller.
        /// </summary>
        private bool ResolveContext(out TContext context)
        {
            try
            {
                context = this.container.Resolve<TContext>();
                return true;
            }
            catch (InvalidOperationException)
            {
                context = default;
                return false;
            }
        }

        public bool HasOpinionAbout(string key, Type service)
        {
            // Only claims TService, and only while a TContext can be resolved; otherwise Windsor
            // applies its own selection. The context resolved for the check is released again.
            if (service != typeof(TService) || !this.ResolveContext(out TContext context))
            {
                return false;
            }

            this.container.Release(context);
            return true;
        }

        public IHandler SelectHandler(string key, Type service, IHandler[] handlers)
        {
            // Named requests skip the predicate, and returning null lets Windsor pick the handler.
            if (key != null)
            {
                Tracer.Verbose(
                    $"Named handler for {service} (key={key}) was requested, using default handler",
                    handlers.Select(handler => handler.ComponentModel.Name), this, nameof(SelectHandler));
                return null;
            }

            // With zero or one candidate there is nothing to match, so no context is resolved on
            // these paths.
            if (handlers.Length == 0)
            {
                Tracer.Verbose($"No handler for {service}, using default handler", this, nameof(SelectHandler));
                return null;
            }
            else if (handlers.Length == 1)
            {
                Tracer.Verbose($"Single handler for {service}", handlers[0].ComponentModel.Name, this, nameof(SelectHandler));
                return handlers[0];
            }

            if (!this.ResolveContext(out TContext context))
            {
                Tracer.Verbose($"Cannot resolve context for {service}, using default handler",
                    handlers.Select(handler => handler.ComponentModel.Name), this, nameof(SelectHandler));
                return null;
            }

            try
            {
                IHandler[] matches;

                // Example: with three handlers of which two satisfy the predicate, matches has
                // length 2, so the choice falls through to the default-marker check.
                matches = handlers.Where(handler => Predicate(context, handler.ComponentModel.ExtendedProperties)).ToArray();

                if (matches.Length == 1)
                {
                    Tracer.Verbose($"Selected handler for {service} is {matches[0].ComponentModel.Name}", this, nameof(SelectHandler));
                    return matches[0];
                }
                else if (matches.Length == 0)
                {
                    Tracer.Verbose($"The handlers for {service} do not satisfy the predicate", this, nameof(SelectHandler));
                    return null;
                }

                IHandler[] defaults;

                // Ties are broken only by this extended-property key. If two handlers match and
                // exactly one carries the key, that one wins; if none or both carry it, the error
                // is logged and an exception is thrown.
                defaults = matches.Where(handler => handler.ComponentModel.ExtendedProperties.Contains("castle.default-component-for-service-filter")).ToArray();

                if (defaults.Length == 1)
                {
                    Tracer.Verbose($"Selected default handler for {service} is {defaults[0].ComponentModel.Name}", this, nameof(SelectHandler));
                    return defaults[0];
                }

                Tracer.Error($"{matches.Length} handlers match the predicate and {defaults.Length} are marked as default",
                    new Dictionary<string, object>() { { "Matching", matches.Select(handler => handler.ComponentModel.Name) }, { "Default", defaults.Select(handler => handler.ComponentModel.Name) } }, this, nameof(SelectHandler));
                throw new InvalidOperationException("Ambiguous handler selection");
            }
            catch (Exception e)
            {
                // Both the ambiguity exception and any exception thrown by Predicate are logged
                // here and rethrown unchanged.
                Tracer.Fatal($"Cannot select handler for {service}", handlers.Select(handler => handler.ComponentModel.Name), e, this, nameof(SelectHandler));
                throw;
            }
            finally
            {
                // Runs on every path once the context has been resolved, including returns from
                // inside the try and thrown exceptions.
                this.container.Release(context);
            }
        }

        /// <summary>
        /// Receives one candidate's extended properties and returns true when that handler fits the
        /// given context.
        /// </summary>
        protected abstract bool Predicate(TContext context, Arguments properties);
    }
}
