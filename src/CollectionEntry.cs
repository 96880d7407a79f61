/*
 * Holds one named Unity container together with the plugins already resolved from it.
 */
using System.Collections.Concurrent;
using Unity;

namespace EvteTo.Hub.ClientPlatform.UnityPluginResolver
{
    public class CollectionEntry
    {
        public IUnityContainer Collection { get; set; }
        public ConcurrentBag<(string Name, object plugin)> Plugins { get; set; }
    }
}
