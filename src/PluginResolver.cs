/*
 * Keeps named Unity containers, each paired with a bag of plugins already resolved from it, and
 * resolves plugins of a requested type T. A container is created on first use of its name, or
 * supplied through AddServiceCollection. The first resolve against an entry whose bag is still
 * null scans assemblies for types assignable to T and registers them. AddServicesToCollection runs
 * that scan on demand with a refresh flag. Resolved instances are recorded in the bag, whose names
 * are then left out of later fallback scans.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity;
using Unity.RegistrationByConvention;
using EvteTo.Hub.ClientPlatform.CommonUtilities;

namespace EvteTo.Hub.ClientPlatform.UnityPluginResolver
{
	public class PluginResolver : IPluginResolver
	{
		/// <summary>
		/// Keyed by collection name; the concurrent dictionary lets several callers look up or add
		/// entries at once.
		/// </summary>
		private readonly ConcurrentDictionary<string, CollectionEntry> containers = new ConcurrentDictionary<string, CollectionEntry>();

		/// <summary>
		/// Negative alignment left-aligns the type name in 20 columns, so "IFoo" is followed by 16
		/// spaces.
		/// </summary>
		private const int LocationWidth = -20;

		/// <summary>
		/// Set once a resolve reaches its end; after that ResolvePlugins stops logging each plugin
		/// it loads.
		/// </summary>
		private bool Initialized { get; set; } = false;

		public object GetOrAddServiceCollection(string collectionName)
		{
			// An unknown name creates an empty container, which is returned as object.
			return GetOrAddServiceCollectionEntry(collectionName)?.Collection;
		}

		public bool AddServiceCollection(string collectionName, object serviceCollection)
		{
			// The cast throws InvalidCastException for anything that is not an IUnityContainer;
			// Plugins stays null, so the first resolve still scans into this container.
			var collectionEntry = new CollectionEntry()
			{
				Collection = (IUnityContainer) serviceCollection
			};
			// Returns false and keeps the existing entry when the name is already taken.
			return containers.TryAdd(collectionName, collectionEntry);
		}

		public void AddServicesToCollection<T>(string collectionName, bool refresh = false)
		{
			var collectionEntry = GetOrAddServiceCollectionEntry(collectionName);
			// Unlike GetAndUpdateCollectionEntry, this scans on every call, not only when the bag
			// is new.
			if (collectionEntry.Plugins == null)
			{
				collectionEntry.Plugins = new ConcurrentBag<(string, object)>();
			}
			AddServices<T>(collectionEntry, refresh);
		}

		public IReadOnlyList<(string, T)> ResolvePlugins<T>(string collectionName)
		{
			var type = typeof(T).Name;
			Trace.TraceInformation(
				$"{typeof(T).Name,LocationWidth} | {Utils.GetCurrentMethod()} | {typeof(T).Name} | {collectionName} | {type} | Resolving");
			var resolveTimer = new Stopwatch();
			resolveTimer.Start();
			var collectionEntry = GetAndUpdateCollectionEntry<T>(collectionName);
			var plugins = new List<(string, T)>();
			try
			{
				// Matches any registration whose registered type is assignable to T, including
				// ones added to the container elsewhere.
				var pluginRegistrations = collectionEntry.Collection.Registrations.Where(x => typeof(T).IsAssignableFrom(x.RegisteredType));
				foreach (var plugin in pluginRegistrations)
				{
					try
					{
						if (!Initialized)
						{
							Trace.TraceInformation($"Loading plugin: {plugin.Name}");
						}
						var service = collectionEntry.Collection.Resolve<T>(plugin.Name);
						if (service != null)
						{
							// A name can appear in several matching registrations; only the first
							// resolved instance per name is returned and recorded.
							if (!plugins.Any((x) => x.Item1 == plugin.Name))
							{
								plugins.Add((plugin.Name, service));
							}
							if (!collectionEntry.Plugins.Any((x) => x.Item1 == plugin.Name))
							{
								collectionEntry.Plugins.Add((plugin.Name, service));
							}
						}
					}
					catch (Exception e)
					{
						// A failing plugin is logged and skipped so the rest still load.
						Trace.TraceError($"{type} | Could not resolve plugin {plugin.Name}: {e}");
					}
				}
			}
			catch (Exception e)
			{
				Trace.TraceError(
					$"{typeof(T).Name,LocationWidth} | {Utils.GetCurrentMethod()} | {Utils.GetCurrentMethod()} | {typeof(T).Name} | Exception: {e}");
			}
			finally
			{
				Trace.TraceInformation(
					$"{typeof(T).Name,LocationWidth} | {Utils.GetCurrentMethod()} | {typeof(T).Name} | Done loading in {resolveTimer.ElapsedMilliseconds}ms.");
			}
			Initialized = true;
			return plugins;
		}


		public (string Name, T Plugin) ResolveSinglePlugin<T>(string collectionName)
		{
			var type = typeof(T).Name;
			Trace.TraceInformation(
				$"{typeof(T).Name,LocationWidth} | {Utils.GetCurrentMethod()} | {typeof(T).Name} | {collectionName} | {type} | Resolving");
			var resolveTimer = new Stopwatch();
			resolveTimer.Start();
			var collectionEntry = GetAndUpdateCollectionEntry<T>(collectionName);

			try
			{
				// Takes the first match; if none exists, the null registration throws below, the
				// error is logged and (null, default) is returned.
				var pluginRegistration = collectionEntry.Collection.Registrations.FirstOrDefault(x => typeof(T).IsAssignableFrom(x.RegisteredType));
				Trace.TraceInformation(
					$"{typeof(T).Name,LocationWidth} | {Utils.GetCurrentMethod()} | {Utils.GetCurrentMethod()} | {typeof(T).Name} | {type} | Registered type in {resolveTimer.ElapsedMilliseconds}ms.");

				var service = collectionEntry.Collection.Resolve<T>(pluginRegistration.Name);
				if (!collectionEntry.Plugins.Any(x => x.Item1 == pluginRegistration.Name))
				{
					collectionEntry.Plugins.Add((pluginRegistration.Name, service));
				}
				return (pluginRegistration.Name, service);
			}
			catch (Exception e)
			{
				Trace.TraceError(
					$"{typeof(T).Name,LocationWidth} | {Utils.GetCurrentMethod()} | {Utils.GetCurrentMethod()} | {typeof(T).Name} | Exception: {e}");
			}
			finally
			{
				Trace.TraceInformation(
					$"{typeof(T).Name,LocationWidth} | {Utils.GetCurrentMethod()} | {typeof(T).Name} | Done loading in {resolveTimer.ElapsedMilliseconds}ms.");
			}
			Initialized = true;
			return (null, default(T));
		}


		private CollectionEntry GetOrAddServiceCollectionEntry(string collectionName)
		{
			return containers.GetOrAdd(collectionName, _ => new CollectionEntry()
			{
				Collection = new UnityContainer()
			});
		}

		private CollectionEntry GetAndUpdateCollectionEntry<T>(string collectionName)
		{
			var collectionEntry = GetOrAddServiceCollectionEntry(collectionName);
			// A null bag marks an entry never scanned, so scanning happens only on the first
			// resolve for that name.
			if (collectionEntry.Plugins == null)
			{
				collectionEntry.Plugins = new ConcurrentBag<(string, object)>();
				AddServices<T>(collectionEntry, false);
			}
			return collectionEntry;
		}

		private void AddServices<T>(CollectionEntry collectionEntry, bool refresh)
		{
			var types = GetTypesFromAssemblies<T>(collectionEntry.Plugins, refresh);
			if (types != null && types.Any())
			{
				// Each type is registered under its type name for all its interfaces, as a
				// singleton within this container.
				collectionEntry.Collection.RegisterTypes(types, WithMappings.FromAllInterfaces, WithName.TypeName, WithLifetime.ContainerControlled);
			}
		}

		private IEnumerable<Type> GetTypesFromAssemblies<T>(IEnumerable<(string Name, object plugin)> existingPlugins, bool refresh)
		{
			IEnumerable<Type> types = null;
			try
			{
				// The fallback below runs only if this call throws.
				types = Utils.GetTypesFromAssemblies<T>(existingPlugins, refresh);
			}
			catch (Exception)
			{
				// Keeps concrete classes assignable to T whose names are not already in the bag,
				// so recorded plugins are not registered again.
				types = AllClasses.FromLoadedAssemblies().Where(x =>
					typeof(T).IsAssignableFrom(x) &&
					x.IsClass &&
					!x.IsAbstract &&
					!existingPlugins.Any(p => p.Name == x.Name));
				Trace.TraceInformation(
					$"{typeof(T).Name,LocationWidth} | {Utils.GetCurrentMethod()} | Loaded Assemblies | Count: {types.Count()}");
			}

			return types;
		}
		/// <summary>
		/// Both IServiceProvider members throw NotSupportedException.
		/// </summary>
		public void AddServiceProvider(string collectionName, IServiceProvider serviceProvider)
		{
			throw new NotSupportedException();
		}

		public IServiceProvider GetServiceProvider(string collectionName)
		{
			throw new NotSupportedException();
		}
	}
}
