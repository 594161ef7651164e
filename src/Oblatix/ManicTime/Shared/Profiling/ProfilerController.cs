/*
 * Logs each profiled name's call count and total time, longest total first, then clears the totals
 * so later scopes start from zero.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class ProfilerController
{
	public static void Stop(Func<TimeSpan> getAppTime)
	{
		ApplicationLog.WriteInfo("Profiler stopped after {0}", getAppTime());
		foreach (var (name, (count, total)) in Profiler.Totals.OrderByDescending(a => a.Value.Total))
		{
			ApplicationLog.WriteInfo("{0}: {1} calls, {2}", name, count, total);
		}

		Profiler.Totals.Clear();
	}
}
