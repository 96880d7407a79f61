/*
 * xUnit tests of PluginResolver, each building its own resolver and collection names and checking
 * results against the small interfaces and classes declared here. They cover plugin names taken
 * from class names, one instance per container, resolving one or none, adding an interface without
 * duplicates, rescanning with refresh, one container per name, caller-supplied containers, and
 * plugins that fail to construct.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Unity;
using Xunit;

namespace EvteTo.Hub.ClientPlatform.UnityPluginResolver.Tests
{
	public interface IGreeter { string Greet(); }
	/// <summary>
	/// No class here implements IUnused, which gives the nothing-found case.
	/// </summary>
	public interface IUnused { }
	/// <summary>
	/// No class here implements IMarker; only the type emitted in the refresh test does.
	/// </summary>
	public interface IMarker { }
	public interface IFragile { }

	public class Hello : IGreeter { public string Greet() => "hello"; }
	public class Hi : IGreeter { public string Greet() => "hi"; }
	/// <summary>
	/// Broken's constructor always throws, so IFragile has one plugin that cannot be built, and
	/// Sturdy is the one expected to survive.
	/// </summary>
	public class Broken : IFragile { public Broken() => throw new InvalidOperationException(); }
	public class Sturdy : IFragile { }

	public class PluginResolverTests
	{
		/// <summary>
		/// Sorts plugin names so the assertions don't depend on resolution order.
		/// </summary>
		private static string[] Names<T>(PluginResolver resolver, string collection) =>
			resolver.ResolvePlugins<T>(collection).Select(x => x.Item1).OrderBy(x => x).ToArray();

		[Fact]
		public void ResolvePluginsScansOnceAndKeepsOneInstancePerContainer()
		{
			var resolver = new PluginResolver();
			var first = resolver.ResolvePlugins<IGreeter>("greeters");
			Assert.Equal(new[] { "Hello", "Hi" }, first.Select(x => x.Item1).OrderBy(x => x));
			Assert.All(first, x => Assert.Equal(x.Item1, x.Item2.GetType().Name));
			var second = resolver.ResolvePlugins<IGreeter>("greeters");
			// A second resolve must hand back the very same instances.
			Assert.All(first, x => Assert.Same(x.Item2, second.Single(y => y.Item1 == x.Item1).Item2));
		}

		[Fact]
		public void ResolveSinglePluginReturnsOneOrNothing()
		{
			var resolver = new PluginResolver();
			var (name, plugin) = resolver.ResolveSinglePlugin<IGreeter>("single");
			Assert.Contains(name, new[] { "Hello", "Hi" });
			Assert.Equal(name, plugin.GetType().Name);
			// With nothing to resolve, the result is a pair of nulls rather than an exception.
			Assert.Equal((null, null), resolver.ResolveSinglePlugin<IUnused>("single"));
		}

		[Fact]
		public void AddServicesToCollectionRegistersAnotherInterface()
		{
			var resolver = new PluginResolver();
			resolver.ResolvePlugins<IFragile>("mixed");
			// The collection holds only IFragile types so far, so IGreeter finds nothing until it
			// is added.
			Assert.Empty(resolver.ResolvePlugins<IGreeter>("mixed"));
			resolver.AddServicesToCollection<IGreeter>("mixed");
			Assert.Equal(new[] { "Hello", "Hi" }, Names<IGreeter>(resolver, "mixed"));
		}

		[Fact]
		public void AddServicesToCollectionSkipsResolvedPlugins()
		{
			var resolver = new PluginResolver();
			var first = resolver.ResolvePlugins<IGreeter>("again");
			resolver.AddServicesToCollection<IGreeter>("again");
			var second = resolver.ResolvePlugins<IGreeter>("again");
			// Adding the same interface again neither duplicates Hello and Hi nor replaces their
			// instances.
			Assert.Equal(2, second.Count);
			Assert.All(first, x => Assert.Same(x.Item2, second.Single(y => y.Item1 == x.Item1).Item2));
		}

		[Fact]
		public void RefreshFindsAssembliesLoadedAfterTheScan()
		{
			var resolver = new PluginResolver();
			resolver.AddServicesToCollection<IMarker>("refresh");
			var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Emitted"), AssemblyBuilderAccess.Run).DefineDynamicModule("Emitted");
			var type = module.DefineType("EmittedMarker", TypeAttributes.Public | TypeAttributes.Class, typeof(object), new[] { typeof(IMarker) });
			type.DefineDefaultConstructor(MethodAttributes.Public);
			type.CreateType();
			resolver.AddServicesToCollection<IMarker>("refresh");
			// EmittedMarker was created after the first scan, so without refresh it stays unseen.
			Assert.Empty(resolver.ResolvePlugins<IMarker>("refresh"));
			resolver.AddServicesToCollection<IMarker>("refresh", true);
			Assert.Equal(new[] { "EmittedMarker" }, Names<IMarker>(resolver, "refresh"));
		}

		[Fact]
		public void GetOrAddServiceCollectionKeepsOneContainerPerName()
		{
			var resolver = new PluginResolver();
			var container = Assert.IsAssignableFrom<IUnityContainer>(resolver.GetOrAddServiceCollection("a"));
			Assert.Same(container, resolver.GetOrAddServiceCollection("a"));
			Assert.NotSame(container, resolver.GetOrAddServiceCollection("b"));
		}

		[Fact]
		public void AddServiceCollectionUsesTheCallersContainer()
		{
			var resolver = new PluginResolver();
			var container = new UnityContainer().RegisterType<IGreeter, Hello>("Mine");
			Assert.True(resolver.AddServiceCollection("own", container));
			// A second add under the same name is refused and the first container stays, so its
			// own Mine registration joins the scanned Hello and Hi.
			Assert.False(resolver.AddServiceCollection("own", new UnityContainer()));
			Assert.Equal(new[] { "Hello", "Hi", "Mine" }, Names<IGreeter>(resolver, "own"));
		}

		[Fact]
		public void PluginWhoseConstructorThrowsIsLeftOut()
		{
			var resolver = new PluginResolver();
			Assert.Equal(new[] { "Sturdy" }, Names<IFragile>(resolver, "fragile"));
		}
	}
}
