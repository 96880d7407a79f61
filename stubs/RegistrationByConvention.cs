// Stand-in for Unity's convention-registration package, which is not served here: only the
// members that PluginResolver calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Lifetime;

namespace Unity.RegistrationByConvention
{
	public static class AllClasses
	{
		/// <summary>The classes of the assemblies loaded in the current AppDomain; an assembly whose types cannot be read is passed over.</summary>
		public static IEnumerable<Type> FromLoadedAssemblies()
		{
			return AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly =>
			{
				try
				{
					return assembly.GetTypes();
				}
				catch (Exception)
				{
					return Type.EmptyTypes;
				}
			}).Where(x => x.IsClass);
		}
	}

	public static class WithMappings
	{
		public static IEnumerable<Type> FromAllInterfaces(Type type) => type.GetInterfaces();
	}

	public static class WithName
	{
		public static string TypeName(Type type) => type.Name;
	}

	public static class WithLifetime
	{
		public static ITypeLifetimeManager ContainerControlled(Type type) => new ContainerControlledLifetimeManager();
	}

	public static class UnityContainerRegistrationByConventionExtensions
	{
		/// <summary>
		/// Registers each type under its own name with its lifetime, and maps each of its from-types to
		/// that registration, so that every from-type resolves to the same instance.
		/// </summary>
		public static IUnityContainer RegisterTypes(this IUnityContainer container, IEnumerable<Type> types,
			Func<Type, IEnumerable<Type>> getFromTypes, Func<Type, string> getName, Func<Type, ITypeLifetimeManager> getLifetimeManager)
		{
			foreach (var type in types)
			{
				var name = getName(type);
				container.RegisterType(type, type, name, getLifetimeManager(type));
				foreach (var fromType in getFromTypes(type))
				{
					container.RegisterType(fromType, type, name, null);
				}
			}
			return container;
		}
	}
}
