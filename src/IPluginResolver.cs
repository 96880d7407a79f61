/*
 * Declares a resolver over named collections, typed as object: a collection can be fetched or
 * created, supplied by the caller, filled with an interface's implementations, or given a service
 * provider, and then queried for all plugins or one, each paired with its name.
 */
using System;
using System.Collections.Generic;

namespace EvteTo.Hub.ClientPlatform.CommonUtilities
{
	/// <summary>
	/// Resolves plugins by the requested interface type from named service collections.
	/// </summary>
	public interface IPluginResolver
	{
		object GetOrAddServiceCollection(string collectionName);

		bool AddServiceCollection(string collectionName, object serviceCollection);

		void AddServicesToCollection<T>(string collectionName, bool refresh = false);

		IReadOnlyList<(string, T)> ResolvePlugins<T>(string collectionName);

		(string Name, T Plugin) ResolveSinglePlugin<T>(string collectionName);

		void AddServiceProvider(string collectionName, IServiceProvider serviceProvider);

		IServiceProvider GetServiceProvider(string collectionName);
	}
}
