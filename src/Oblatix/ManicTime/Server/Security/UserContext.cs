/*
 * The user, allowed operations and settings scope of one call.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope SettingsScope);
