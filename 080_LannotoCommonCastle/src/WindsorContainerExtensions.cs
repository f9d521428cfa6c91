/*
 * Fluent extension methods for a Windsor container that add a facility only when it is absent and
 * run the installers found in chosen assemblies. Assemblies can be named, given directly or
 * inferred from types. The name and type forms both end in the Assembly overload, which installs
 * each assembly in turn. Each method returns the same container for chaining.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

using Lannoto.Common.Tracing;
using Castle.Windsor;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Facilities;

namespace Lannoto.Common.Castle
{
	public static class WindsorContainerExtensions
	{
		public static IWindsorContainer AddFacilityOnce<TFacility>(this IWindsorContainer container) where TFacility : IFacility, new()
		{
			// Any registered facility assignable to TFacility counts as present, so repeated calls
			// add at most one.
			if (!container.Kernel.GetFacilities().OfType<TFacility>().Any())
			{
				container.AddFacility<TFacility>();
			}

			return container;
		}

		public static IWindsorContainer InstallFromAssemblies(this IWindsorContainer container, IEnumerable<Assembly> assemblies)
		{
			if (assemblies != null)
			{
				foreach (Assembly asm in assemblies)
				{
					container.Install(global::Castle.Windsor.Installer.FromAssembly.Instance(asm));
				}
			}

			return container;
		}

		public static IWindsorContainer InstallFromAssemblies(this IWindsorContainer container, IEnumerable<string> assemblyNames)
		{
			if (assemblyNames != null)
			{
				if (!(assemblyNames is IList<string>))
				{
					assemblyNames.ToArray();
				}

				var resolvedAssemblies = new Assembly[assemblyNames.Count()];
				Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
				int found = 0;
				foreach (string assemblyName in assemblyNames)
				{
					// found advances only on a hit, so a missing name leaves its slot to be
					// overwritten by the next name. Example: with names A and B and only A loaded,
					// found is 1 against a count of 2, so the call logs B and then throws.
					resolvedAssemblies[found] = loadedAssemblies.FirstOrDefault(assembly => assembly.GetName().Name == assemblyName);
					if (resolvedAssemblies[found] == null)
					{
						Tracer.Error("Assembly is not loaded: " + assemblyName, typeof(WindsorContainerExtensions), "InstallFromAssemblies");
					}
					else
					{
						++found;
					}
				}

				if (found != assemblyNames.Count())
				{
					throw new InvalidOperationException("One or more assemblies were not found");
				}

				container.InstallFromAssemblies(resolvedAssemblies);
			}

			return container;
		}

		public static IWindsorContainer InstallFromTypes(this IWindsorContainer container, IEnumerable<Type> chosenTypes)
		{
			if (chosenTypes != null)
			{
				// Distinct keeps several types from one assembly from installing that assembly
				// more than once.
				IEnumerable<Assembly> types = chosenTypes.Select(t => t.Assembly).Distinct();
				container.InstallFromAssemblies(types);
			}

			return container;
		}

		public static IWindsorContainer InstallFromAssemblies(this IWindsorContainer container, params string[] assemblyNames)
		{
			return container.InstallFromAssemblies((IEnumerable<string>)assemblyNames);
		}
	}
}
