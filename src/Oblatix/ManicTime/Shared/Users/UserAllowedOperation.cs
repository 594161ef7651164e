/*
 * Pairs an int id with one allowed user operation.
 */
namespace Oblatix.ManicTime.Shared.Users;

public class UserAllowedOperation
{
    public int Id { get; set; }

    public ServerUserOperation Operation { get; set; }
}
