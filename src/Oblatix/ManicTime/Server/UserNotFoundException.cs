/*
 * An exception whose message is always "User not found."
 */
namespace Oblatix.ManicTime.Server;

public class UserNotFoundException() : Exception("User not found.");
