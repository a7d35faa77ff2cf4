/*
 * Lists the scopes the identity server exposes. Two custom ones come first: an identity scope and
 * a resource scope, both emitting the role claim. After them comes every scope in the library's
 * standard set.
 */
using IdentityServer3.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace braneTra.Web.IdSvr
{
public class Scopes
{
    public static IEnumerable<IdentityServer3.Core.Models.Scope> Get()
    {
        var scopes = new List<IdentityServer3.Core.Models.Scope>
        {
            new Scope
            {
                Enabled = true,
                Name = "roles",
                Type = ScopeType.Identity,
                Claims = new List<ScopeClaim>
                {
                    new ScopeClaim("role")
                }
            },
            new Scope
            {
                Enabled = true,
                DisplayName = "i21 API",
                Name = "i21Api",
                Description = "Access to i21 API",
                Type = ScopeType.Resource,
                Claims = new List<ScopeClaim>
                    {
                        new ScopeClaim("role")
                    }
            }
        };
        // AddRange puts the standard scopes after the two custom ones, so the custom scopes always
        // lead the returned list.
        scopes.AddRange(StandardScopes.All);
        return scopes;
    }
}
}
