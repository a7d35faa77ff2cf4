/*
 * Builds the IdentityServer service factory with in-memory scope and client stores, each filled
 * once from IdSvr.Scopes and IdSvr.Clients, plus a CORS policy. Callers add further registrations,
 * such as the user service, to the factory this returns.
 */
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services.Default;
using IdentityServer3.Core.Services.InMemory;
using braneTra.Common;

namespace braneTra.Web
{
    class Factory
    {
        public static IdentityServerServiceFactory Configure()
        {
            var factory = new IdentityServerServiceFactory();

            var scopeStore = new InMemoryScopeStore(IdSvr.Scopes.Get());
            factory.ScopeStore = new Registration<IdentityServer3.Core.Services.IScopeStore>(scopeStore);

            var clientStore = new InMemoryClientStore(IdSvr.Clients.Get());
            factory.ClientStore = new Registration<IdentityServer3.Core.Services.IClientStore>(clientStore);

            // AllowAll accepts cross-origin requests from any origin, so no list of allowed
            // origins is kept.
            factory.CorsPolicyService = new Registration<IdentityServer3.Core.Services.ICorsPolicyService>(new DefaultCorsPolicyService
            {
                AllowAll = true
            });

            return factory;
        }
    }
}
