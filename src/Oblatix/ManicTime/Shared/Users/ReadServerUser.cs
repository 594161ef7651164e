namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user read straight from a users row.
/// </summary>
public class ReadServerUser : ServerUser;
