/*
 * Supplies the identity server's only client registration: an implicit-flow client that skips the
 * consent screen and may request the standard identity scopes, roles and the custom API scope.
 */
using IdentityServer3.Core.Models;
using System.Collections.Generic;
using System.Web;
using braneTra.Common;

namespace braneTra.Web.IdSvr
{
public class Clients
{
    public static List<IdentityServer3.Core.Models.Client> Get()
    {
        // The sign-in and sign-out redirect lists both hold just this one URI, the site's base
        // address plus a trailing slash.
        var path = Security.GetBaseAddress() + "/";
        // AccessTokenLifetime is in seconds, so 60 * 60 * 12 = 43,200 seconds, or twelve hours.
        return new List<IdentityServer3.Core.Models.Client>
        {
            new Client
            {
                ClientName = "i21 MVC Client",
                ClientId = "i21.mvc",
                Flow = Flows.Implicit,
                AccessTokenLifetime = 60 * 60 * 12,
                AllowedScopes = new List<string>
                {
                    "openid",
                    "profile",
                    "email",
                    "roles",
                    "address",
                    "i21Api"
                },
                RequireConsent = false,
                RedirectUris = new List<string>
                {
                    path
                },
                PostLogoutRedirectUris = new List<string>
                {
                    path
                }
            }
        };
    }
}
}
