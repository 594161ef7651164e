namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What the current user may do to one user: anyone may be viewed; deleted users allow nothing more;
/// users past the licence's limit may only be viewed and deleted; passwords and locks belong to native
/// users under native sign-in; nobody locks or deletes themselves.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool hasUsersLicense)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation> { ServerUserOperation.View };
        if (user.Deleted)
        {
            return operations;
        }

        var self = user.UserId == currentUserId;
        if (!self)
        {
            operations.Add(ServerUserOperation.Delete);
        }

        if (!hasUsersLicense && user.Archived)
        {
            return operations;
        }

        operations.Add(ServerUserOperation.Edit);
        if (authenticationType == "ManicTime" && user.UserType == "ManicTime")
        {
            operations.Add(ServerUserOperation.ChangePassword);
            if (!self)
            {
                operations.Add(ServerUserOperation.Lock);
            }
        }

        return operations;
    }
}
