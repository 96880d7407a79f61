using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EvteTo.Hub.ClientPlatform.CommonUtilities
{
	public static class Utils
	{
		private static List<Assembly> assemblies;

		/// <summary>The name of the method that calls this one.</summary>
		public static string GetCurrentMethod([CallerMemberName] string caller = null) => caller;

		/// <summary>
		/// The concrete classes of T in the application's assemblies, those loaded in the AppDomain and
		/// the .dll files in its base directory, leaving out the type names of existingPlugins. The
		/// assemblies are found once and looked for again only when refresh is true.
		/// </summary>
		public static IEnumerable<Type> GetTypesFromAssemblies<T>(IEnumerable<(string Name, object plugin)> existingPlugins, bool refresh)
		{
			if (assemblies == null || refresh)
			{
				var found = AppDomain.CurrentDomain.GetAssemblies().ToList();
				foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
				{
					var name = AssemblyName.GetAssemblyName(file);
					if (!found.Any(x => AssemblyName.ReferenceMatchesDefinition(x.GetName(), name)))
					{
						found.Add(Assembly.LoadFrom(file));
					}
				}
				assemblies = found;
			}
			return assemblies.SelectMany(x => x.GetTypes())
				.Where(x => typeof(T).IsAssignableFrom(x) && x.IsClass && !x.IsAbstract && !existingPlugins.Any(p => p.Name == x.Name))
				.ToList();
		}
	}
}
