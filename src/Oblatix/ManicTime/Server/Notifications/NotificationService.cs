/*
 * Deletes every notifications row of one user, binding the id as user_id through ServerDatabase.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationService(ServerDatabase database)
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync($"DELETE FROM notifications WHERE user_id = :user_id", new { user_id = userId }, cancellationToken);
}
