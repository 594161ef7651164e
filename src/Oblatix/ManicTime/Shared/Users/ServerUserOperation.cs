namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What one user may do to another; the database enum type of the same values lists them for the SQL.
/// </summary>
public enum ServerUserOperation
{
    View,
    Edit,
    ChangePassword,
    Lock,
    Delete,
}
