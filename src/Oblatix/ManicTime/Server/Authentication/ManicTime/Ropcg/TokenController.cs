/*
 * Handles the password grant. A user of type ManicTime is found by the lowercased username, and
 * checks are run on that user. On success the user is signed in under the bearer token scheme,
 * with their id and name as claims.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg
{
    /// <summary>
    /// Issues bearer tokens for a native user's name and password (resource-owner password grant).
    /// </summary>
    [Route("token")]
    public class TokenController(IUserDatabase userDatabase, PasswordHasher passwordHasher) : Controller
    {
        [HttpPost]
        public async Task<IActionResult> Post([FromForm(Name = "grant_type")] string grantType, [FromForm] string username,
            [FromForm] string password, CancellationToken cancellationToken)
        {
            // A missing username gets unsupported_grant_type, not invalid_grant.
            if (grantType != "password" || string.IsNullOrEmpty(username))
            {
                return BadRequest(new { error = "unsupported_grant_type" });
            }

            var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLowerInvariant()), cancellationToken);
            // SingleOrDefault throws if more than one user shares the type and key.
            var user = users.SingleOrDefault();
            // An unknown user, a locked or disabled user and a wrong password all give the same
            // error body.
            if (user == null || user.IsLocked() || user.IsDisabled || !passwordHasher.VerifyPassword(user.Password, password))
            {
                return BadRequest(new { error = "invalid_grant" });
            }

            // The NameIdentifier claim carries the numeric user id that UserContextMiddleware
            // parses back with int.Parse.
            var identity = new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)],
                BearerTokenDefaults.AuthenticationScheme);
            return SignIn(new ClaimsPrincipal(identity), BearerTokenDefaults.AuthenticationScheme);
        }
    }
}
