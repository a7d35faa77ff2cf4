using IdentityServer3.Core.Services.InMemory;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Claims;
using System.Web;

namespace braneTra.Web.IdSvr
{
    /// <summary>
    /// An in-memory user store with one fixed user. Its claims live in the source code; its
    /// password comes from the IdSvrUserPassword setting.
    /// </summary>
    static public class Users
    {
        static public List<InMemoryUser> Get()
        {
            var lstUsers = new List<InMemoryUser>();

            // Each of the two role claims is added separately, so this user ends up with both
            // roles.
            lstUsers.Add(new InMemoryUser
            {
                Username = "bob",
                Password = ConfigurationManager.AppSettings["IdSvrUserPassword"],
                Subject = "1",
                Claims = new Claim[]
                {
                    new Claim("given_name", "Bob"),
                    new Claim("family_name", "Smith"),
                    new Claim("role", "Geek"),
                    new Claim("role", "Foo")
                }
            });

            return lstUsers;
        }
    }
}
