/*
 * Removes stale password resets by loading every user, picking those with a reset secret whose
 * reset date is missing or over a day old, and saving each back without the reset.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
		{
			using var profiler = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");

			var users=await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

			// Reset daily
			var passwordResetUsers=users
			                      .Where
			                       (
			                        a => a.PasswordResetSecret != null
			                             && (a.PasswordResetDate==null
			                                 || (Clock.System.DateTimeNow()-a.PasswordResetDate.Value).TotalDays>1)
			                       );

			// A reset made 36 hours ago gives TotalDays 1.5 and is removed, while one exactly 24
			// hours old gives 1.0 and stays. The query is lazy, so the clock is read per user
			// during this loop.
			foreach(var user in passwordResetUsers)
			{
				await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
