/*
 * Sort order for user lists, passed to IUserDatabase.GetAllAsync.
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum OrderBy
{
    Id,
    CaptionsAZ,
}
