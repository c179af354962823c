/*
 * Answers OAuth token requests through OpenIddict for users stored in ASP.NET Core Identity. A
 * refresh-token request is resolved to the user and scopes carried by the refresh token that
 * OpenIddict has already validated, and every other request is handled as a user name and password
 * check. A missing user and a wrong password end in the same invalid_grant error, so the reply
 * does not reveal which one failed. On success a new identity is built from the user's current
 * data, the scopes are attached, and SignIn hands it back to OpenIddict, which writes the token
 * response.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using VELTADEX.Maintenance.API.Model;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace VELTADEX.Maintenance.API.Controllers
{
    /// <summary>
    /// The token endpoint: password and refresh-token grants for the Identity users.
    /// </summary>
    public class AuthorizationController : Controller
    {
        private readonly UserManager<ApplicationUser> userManager;

        public AuthorizationController(UserManager<ApplicationUser> userManager)
        {
            this.userManager = userManager;
        }

        [HttpPost("~/connect/token"), Produces("application/json")]
        public async Task<IActionResult> Exchange()
        {
            var request = HttpContext.GetOpenIddictServerRequest();
            ApplicationUser user;
            IEnumerable<string> scopes;
            if (request.IsRefreshTokenGrantType())
            {
                // Authenticating on the OpenIddict scheme returns the principal stored in the
                // refresh token; the user is then read again, so the name and roles come from the
                // store and not from the old token.
                var principal = (await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme)).Principal;
                user = await userManager.GetUserAsync(principal);
                scopes = principal.GetScopes();
            }
            else
            {
                user = await userManager.FindByNameAsync(request.Username);
                // The password is checked only for a user that was found; a wrong password clears
                // user, so both failures take the branch below.
                if (user != null && !await userManager.CheckPasswordAsync(user, request.Password))
                {
                    user = null;
                }

                scopes = request.GetScopes();
            }

            if (user == null)
            {
                return Forbid(new AuthenticationProperties(new Dictionary<string, string>
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.InvalidGrant,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The user name or password is invalid."
                }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType, Claims.Name, Claims.Role);
            identity.SetClaim(Claims.Subject, user.Id)
                .SetClaim(Claims.Name, user.UserName)
                .SetClaim(Claims.Email, user.Email)
                .SetClaims(Claims.Role, (await userManager.GetRolesAsync(user)).ToImmutableArray());
            identity.SetScopes(scopes);
            // Every claim is sent to the access token only; none goes into an identity token.
            identity.SetDestinations(claim => new[] { Destinations.AccessToken });

            return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }
    }
}
