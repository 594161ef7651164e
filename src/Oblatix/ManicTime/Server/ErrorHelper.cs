/*
 * Builds an error message for a failing timeline, adding the owner's display name, the device name
 * and the schema type name to the key when the timeline can be looked up. The lookup is best
 * effort: any failure during it is logged, and the message falls back to just the key and the
 * exception text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public class ErrorHelper
{
	public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
	{
		_timelineService = timelineService;
		_userDatabase = userDatabase;
	}

	public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey,
		CancellationToken cancellationToken)
	{
		Tuple<string, string, string, string> timelineContext =
			await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

		// Null means the timeline was not found or the lookup threw, so only the bare key is used.
		if (timelineContext == null)
		{
			return $"Error on timeline {timelineKey}. {ex}";
		}

		return $"Error on timeline {timelineContext.Item1}, {timelineContext.Item2}, {timelineContext.Item3}, {timelineContext.Item4}. {ex}";
	}

	private async Task<Tuple<string, string, string, string>> CreateTimelineAsync(string timelineKey,
		CancellationToken cancellationToken)
	{
		try
		{
			Timeline timeline =
				await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

			if (timeline == null)
			{
				return null;
			}
			else
			{
				ServerUser[] users = await _userDatabase
				                           .GetUsersAsync(cancellationToken, [timeline.OwnerId])
				                           .ConfigureAwait(false);
				// Only one owner id is requested. An empty result gives an empty display name, but
				// more than one match makes SingleOrDefault throw, which the catch below logs.
				ServerUser user = users.SingleOrDefault();

				return Tuple.Create(
				                    timelineKey,
				                    user == null ? "" : user.DisplayName,
				                    timeline.GetDeviceDisplayName(environment: null),
				                    timeline.Schema.Type.Name);
			}
		}
		catch (Exception e)
		{
			ApplicationLog.WriteError(e);
			return null;
		}
	}

	private readonly ITimelineService _timelineService;
	private readonly IUserDatabase _userDatabase;
}
