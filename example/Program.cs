/*
 * Routes Trace output to the console, resolves every IGreeter in the "greeters" collection and
 * prints each name with its greeting, then resolves one greeter from the same collection and
 * prints that too.
 */
using System;
using System.Diagnostics;
using EvteTo.Hub.ClientPlatform.UnityPluginResolver;

namespace Example
{
	public interface IGreeter { string Greet(string name); }

	public class English : IGreeter { public string Greet(string name) => $"Hello, {name}!"; }

	public class French : IGreeter { public string Greet(string name) => $"Bonjour, {name} !"; }

	public static class Program
	{
		public static void Main()
		{
			// Sends Trace messages to the console as well.
			Trace.Listeners.Add(new ConsoleTraceListener());
			var resolver = new PluginResolver();
			foreach (var (name, greeter) in resolver.ResolvePlugins<IGreeter>("greeters"))
			{
				Console.WriteLine($"{name}: {greeter.Greet("world")}");
			}
			var single = resolver.ResolveSinglePlugin<IGreeter>("greeters");
			Console.WriteLine($"Single {single.Name}: {single.Plugin.Greet("world")}");
		}
	}
}
