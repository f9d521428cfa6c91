/*
 * Chooses which Windsor component serves TService when several are registered, by resolving a
 * TContext from the container and letting a subclass predicate test each candidate's extended
 * properties. HasOpinionAbout claims a request only when it is for TService and a context can be
 * resolved. SelectHandler then narrows the handlers, falling back to a component marked as default
 * when more than one matches. Returning null hands the choice back to Windsor's default selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Castle.MicroKernel;
using Castle.Windsor;

namespace Lannoto.Common.Castle
{
	public abstract class ContextHandlerSelector<TService, TContext> : IHandlerSelector
	{
		private readonly IWindsorContainer container;


		/// <summary>
		/// Decides whether one handler, described by its component's extended properties, fits the
		/// current context; called once per handler during selection.
		/// </summary>
		protected abstract bool Predicate(TContext context, Arguments properties);


		protected ContextHandlerSelector(IWindsorContainer container)
		{
			this.container = container ?? throw new ArgumentNullException(nameof(container));
		}


		/// <summary>
		/// Turns an InvalidOperationException from resolution into a false result; other exceptions
		/// still propagate.
		/// </summary>
		private bool ResolveContext(out TContext context)
		{
			try
			{
				context = container.Resolve<TContext>();
				return true;
			}
			catch (InvalidOperationException)
			{
				context = default(TContext);
				return false;
			}
		}


		public bool HasOpinionAbout(string key, Type service)
		{
			if (service != typeof(TService) || !ResolveContext(out TContext context))
			{
				return false;
			}

			// The context is resolved here only to test that it is available, so it is released at
			// once.
			container.Release(context);
			return true;
		}


		public IHandler SelectHandler(string key, Type service, IHandler[] handlers)
		{
			// Keyed requests are left to Windsor without consulting the predicate.
			if (key != null)
			{

				Tracer.Verbose($"Named handler for {service} (key={key}) was requested, using default handler", handlers.Select(handler => handler.ComponentModel.Name), this);


				return null;
			}

			if (handlers.Length == 0)
			{
				Tracer.Verbose($"No handler for {service}, using default handler", this);
				return null;
			}

			if (handlers.Length == 1)
			{


				Tracer.Verbose($"Single handler for {service}", handlers[0].ComponentModel.Name, this);

				return handlers[0];
			}


			if (!ResolveContext(out TContext context))
			{

				Tracer.Verbose($"Cannot resolve context for {service}, using default handler", handlers.Select(handler => handler.ComponentModel.Name), this);


				return null;
			}

			try
			{
				IHandler[] matchingHandler = handlers.Where(handler => Predicate(context, handler.ComponentModel.ExtendedProperties)).ToArray();

				if (matchingHandler.Length == 1)
				{


					Tracer.Verbose($"Selected handler for {service} is {matchingHandler[0].ComponentModel.Name}", this);

					return matchingHandler[0];
				}
				if (matchingHandler.Length == 0)
				{

					Tracer.Verbose($"The handlers for {service} do not satisfy the predicate", this);

					return null;
				}


				// Ties among matches are broken by the default marker; for example, three matches
				// with exactly one marked returns that one.
				IHandler[] defaultHandler = matchingHandler.Where(handler => handler.ComponentModel.ExtendedProperties.Contains("castle.default-component-for-service-filter")).ToArray();


				if (defaultHandler.Length == 1)
				{
					Tracer.Verbose($"Selected default handler for {service} is {defaultHandler[0].ComponentModel.Name}", this);

					return defaultHandler[0];
				}


				// Reached with zero or several marked defaults; the catch below logs it again as
				// fatal before rethrowing.
				Tracer.Error($"{matchingHandler.Length} handlers match the predicate and {defaultHandler.Length} are marked as default", new Dictionary<string, object> {{"Matching", matchingHandler.Select(handler => handler.ComponentModel.Name)}, {"Default", defaultHandler.Select(handler => handler.ComponentModel.Name)}}, this);
				throw new InvalidOperationException("Ambiguous handler selection");

			}
			catch (Exception exc)
			{

				Tracer.Fatal($"Cannot select handler for {service}", handlers.Select(handler => handler.ComponentModel.Name), error: exc, caller: this);

				throw;
			}
			finally
			{
				// Runs on every exit from the try, including the throw paths, so the resolved
				// context is released.
				container.Release(context);
			}
		}
	}
}
