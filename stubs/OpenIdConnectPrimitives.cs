// Stand-in for AspNet.Security.OpenIdConnect.Primitives, which is not served here: only the
// members this program calls, handing on to OpenIddict.Abstractions.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Primitives;
using OpenIddict.Abstractions;

namespace AspNet.Security.OpenIdConnect.Primitives
{
    /// <summary>
    /// An OpenID Connect response; as an action parameter it is read from the request's query or
    /// form parameters (error, error_description).
    /// </summary>
    [ModelBinder(typeof(Binder))]
    public class OpenIdConnectResponse : OpenIddictResponse
    {
        public OpenIdConnectResponse()
        {
        }

        public OpenIdConnectResponse(IEnumerable<KeyValuePair<string, StringValues>> parameters)
            : base(parameters)
        {
        }

        private class Binder : IModelBinder
        {
            public async Task BindModelAsync(ModelBindingContext bindingContext)
            {
                var request = bindingContext.HttpContext.Request;
                IEnumerable<KeyValuePair<string, StringValues>> parameters = request.Query;
                if (request.HasFormContentType)
                {
                    parameters = parameters.Concat(await request.ReadFormAsync());
                }

                bindingContext.Result = ModelBindingResult.Success(new OpenIdConnectResponse(parameters));
            }
        }
    }

    public static class OpenIdConnectConstants
    {
        public static class Claims
        {
            public const string Subject = OpenIddictConstants.Claims.Subject;
            public const string Name = OpenIddictConstants.Claims.Name;
            public const string Email = OpenIddictConstants.Claims.Email;
            public const string EmailVerified = OpenIddictConstants.Claims.EmailVerified;

            /// <summary>
            /// The claim that holds each granted scope in an OpenIddict principal.
            /// </summary>
            public const string Scope = OpenIddictConstants.Claims.Private.Scope;
        }

        public static class Errors
        {
            public const string InvalidGrant = OpenIddictConstants.Errors.InvalidGrant;
        }

        public static class Scopes
        {
            public const string Email = OpenIddictConstants.Scopes.Email;
        }
    }
}
