/*
 * Holds a Windows account's username, display name and email together.
 */
namespace Oblatix.ManicTime.Shared.Users;

public record WindowsUserDetails(string Username, string DisplayName, string Email);
