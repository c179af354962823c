/*
 * Renders the error view for requests to /error. It copies the OpenID Connect error code and
 * description from the bound response when there is one, and shows an empty model otherwise.
 */
using AspNet.Security.OpenIdConnect.Primitives;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using VELTADEX.Maintenance.API.ViewModels.Shared;

namespace VELTADEX.Maintenance.API
{
    public class ErrorController : Controller
    {
        /// <summary>
        /// GET and POST are both routed here, so error parameters can arrive by query string or by
        /// form.
        /// </summary>
        [HttpGet, HttpPost, Route("~/error")]
        public IActionResult Error(OpenIdConnectResponse response)
        {
            if (response == null)
            {
                // If the error is not known, redirect the user agent a generic error page.
                return View(new ErrorViewModel());
            }

            return View(new ErrorViewModel()
            {
                Error = response.Error,
                ErrorDescription = response.ErrorDescription,
            });
        }
    }
}
