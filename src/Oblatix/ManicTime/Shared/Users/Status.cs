/*
 * A user's state, as ServerUser.Status derives it from its flags.
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum Status
{
    Enabled,
    Disabled,
    Archived,
}
