using System.Collections.Concurrent;
using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times named scopes; the totals per name are written to the application log when profiling stops.
/// </summary>
public static class Profiler
{
	internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

	public static IDisposable NewTask(string name) => Task(name);

	public static IDisposable Task(string name, object data = null)
	{
		var stopwatch = Stopwatch.StartNew();
		return new Scope(() => Totals.AddOrUpdate(name, (1, stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + stopwatch.Elapsed)));
	}

	private sealed class Scope(Action onDispose) : IDisposable
	{
		public void Dispose() => onDispose();
	}
}
