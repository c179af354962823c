/*
 * Builds a JSON claims document describing the bearer-authenticated caller, in the manner of an
 * OpenID Connect userinfo endpoint. The Identity user is resolved from the request principal
 * first, and every later claim is read from that user, so a missing account stops the request
 * early with an invalid_grant error. Subject, name and roles are always included, email claims
 * only when the email scope was granted, and a technician id when the user is linked to a
 * technician record.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using AspNet.Security.OpenIdConnect.Primitives;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.API.Services;
using VELTADEX.Maintenance.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using OpenIddict.Core;

namespace VELTADEX.Maintenance.API.Controllers
{
    [Route("api")]
    public class UserinfoController : Controller
    {
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly TechnicianService _technicianService;

        public UserinfoController(UserManager<ApplicationUser> userManager, TechnicianService technicianService)
        {
            _userManager = userManager;
            _technicianService = technicianService;
        }


        [Authorize(AuthenticationSchemes = "Bearer")]
        [HttpGet("userinfo"), Produces("application/json")]
        public async Task<IActionResult> Userinfo()
        {
            // Returns null when the principal names an account that no longer exists, such as one
            // deleted after its token was issued.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return BadRequest(new OpenIdConnectResponse
                {
                    Error = OpenIdConnectConstants.Errors.InvalidGrant,
                    ErrorDescription = "The user profile is no longer available."
                });


            // Note: the complete list of standard claims supported by the OpenID Connect specification
            // can be found here: http://openid.net/specs/openid-connect-core-1_0.html#StandardClaims
            var claims = new JObject
            {
                [OpenIdConnectConstants.Claims.Subject] = await _userManager.GetUserIdAsync(user),
                [OpenIdConnectConstants.Claims.Name] = user.UserName
            };

            var roles = await _userManager.GetRolesAsync(user);
            // Always present; a user with no roles gets an empty array rather than a missing
            // claim.
            claims["roles"] = JArray.FromObject(roles);

            // Note: the "email" claim is only returned when the OpenID Connect "email" scope was granted
            // and when the authenticated user has a non-null "email" attribute in the Identity database.
            if (User.HasClaim(OpenIdConnectConstants.Claims.Scope, OpenIdConnectConstants.Scopes.Email))
            {
                claims[OpenIdConnectConstants.Claims.Email] = await _userManager.GetEmailAsync(user);
                // Both claims are written together, so a client seeing email also sees whether it
                // was confirmed.
                claims[OpenIdConnectConstants.Claims.EmailVerified] = await _userManager.IsEmailConfirmedAsync(user);
            }

            var technician = await _technicianService.GetByUserIdAsync(user.Id);
            // The "kid" claim carries the technician's numeric Id and is left out entirely for
            // users without a technician record, so clients can branch on its absence.
            if (technician != null)
                claims["kid"] = technician.Id;


            // The JObject is serialized as-is, so claim names appear exactly as the keys set
            // above.
            return Json(claims);
        }
    }
}
