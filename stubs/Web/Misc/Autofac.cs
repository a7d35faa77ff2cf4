// Stand-in for Autofac.Integration.Mvc and Autofac.Integration.WebApi: controller scanning and dependency resolvers over the served Autofac 4.9.4, with a per-request lifetime scope tagged for InstancePerRequest().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using Autofac;
using Autofac.Builder;
using Autofac.Core.Lifetime;
using Autofac.Features.Scanning;

namespace Autofac.Integration.Mvc
{
    public static class RegistrationExtensions
    {
        /// <summary>Registers every concrete System.Web.Mvc.IController in the assemblies as itself, one instance per dependency.</summary>
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            // Unlike Autofac.Integration.Mvc, which also requires the type name to end in
            // "Controller", this stub registers every concrete IController whatever its name.
            return builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(System.Web.Mvc.IController).IsAssignableFrom(t) && !t.IsAbstract)
                .AsSelf().InstancePerDependency();
        }
    }

    public class AutofacDependencyResolver : System.Web.Mvc.IDependencyResolver
    {
        static readonly object ScopeKey = typeof(AutofacDependencyResolver);
        static readonly ConditionalWeakTable<HttpApplication, object> Hooked = new ConditionalWeakTable<HttpApplication, object>();
        static bool _noPipelineDispose;
        readonly ILifetimeScope _container;

        public AutofacDependencyResolver(ILifetimeScope container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        /// <summary>The current HTTP request's scope, made on first use and disposed at request end; the container outside a request.</summary>
        public ILifetimeScope RequestLifetimeScope
        {
            get
            {
                var ctx = HttpContext.Current;
                if (ctx == null) return _container;
                if (ctx.Items[ScopeKey] is ILifetimeScope scope) return scope;
                scope = _container.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag);
                ctx.Items[ScopeKey] = scope;
                DisposeAtRequestEnd(ctx, scope);
                return scope;
            }
        }

        public object GetService(Type serviceType) => RequestLifetimeScope.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType)
        {
            var all = RequestLifetimeScope.ResolveOptional(typeof(IEnumerable<>).MakeGenericType(serviceType)) as IEnumerable;
            return all == null ? Enumerable.Empty<object>() : all.Cast<object>().ToList();
        }

        static void DisposeAtRequestEnd(HttpContext ctx, ILifetimeScope scope)
        {
            if (!_noPipelineDispose)
            {
                try { DisposeOnPipelineCompleted(ctx, scope); return; }
                catch (MissingMethodException) { _noPipelineDispose = true; }  // Mono's System.Web has no DisposeOnPipelineCompleted
                catch (PlatformNotSupportedException) { _noPipelineDispose = true; }
            }
            // Hook EndRequest once per HttpApplication instance; it disposes whatever scope the finishing request made.
            var app = ctx.ApplicationInstance;
            if (app == null) return;
            lock (Hooked)
            {
                if (Hooked.TryGetValue(app, out _)) return;
                Hooked.Add(app, ScopeKey);
            }
            app.EndRequest += (s, e) =>
            {
                var c = ((HttpApplication)s).Context;
                if (c?.Items[ScopeKey] is ILifetimeScope ended)
                {
                    c.Items.Remove(ScopeKey);
                    ended.Dispose();
                }
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DisposeOnPipelineCompleted(HttpContext ctx, ILifetimeScope scope)
        {
            ctx.DisposeOnPipelineCompleted(new Removal(ctx, scope));
        }

        sealed class Removal : IDisposable
        {
            readonly HttpContext _ctx; readonly ILifetimeScope _scope;
            public Removal(HttpContext ctx, ILifetimeScope scope) { _ctx = ctx; _scope = scope; }
            public void Dispose()
            {
                if (ReferenceEquals(_ctx.Items[ScopeKey], _scope)) _ctx.Items.Remove(ScopeKey);
                _scope.Dispose();
            }
        }
    }
}

namespace Autofac.Integration.WebApi
{
    using System.Web.Http.Controllers;
    using System.Web.Http.Dependencies;

    public static class RegistrationExtensions
    {
        /// <summary>Registers every concrete IHttpController whose name ends in "Controller" as itself, one instance per dependency.</summary>
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterApiControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            return builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && !t.IsAbstract && t.Name.EndsWith("Controller", StringComparison.Ordinal))
                .AsSelf().InstancePerDependency();
        }
    }

    public class AutofacWebApiDependencyScope : IDependencyScope
    {
        public AutofacWebApiDependencyScope(ILifetimeScope lifetimeScope)
        {
            LifetimeScope = lifetimeScope ?? throw new ArgumentNullException(nameof(lifetimeScope));
        }

        public ILifetimeScope LifetimeScope { get; }

        public object GetService(Type serviceType) => LifetimeScope.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType)
        {
            var all = LifetimeScope.ResolveOptional(typeof(IEnumerable<>).MakeGenericType(serviceType)) as IEnumerable;
            return all == null ? Enumerable.Empty<object>() : all.Cast<object>().ToList();
        }

        public virtual void Dispose() => LifetimeScope.Dispose();
    }

    public class AutofacWebApiDependencyResolver : AutofacWebApiDependencyScope, IDependencyResolver
    {
        public AutofacWebApiDependencyResolver(ILifetimeScope container) : base(container) { }

        /// <summary>One scope per Web API request, tagged so InstancePerRequest() components live in it.</summary>
        public IDependencyScope BeginScope() =>
            new AutofacWebApiDependencyScope(LifetimeScope.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag));

        /// <summary>
        /// Autofac.Integration.WebApi's resolver disposes the root scope it wraps, and with it the
        /// container; this stub's Dispose does nothing, so the container outlives the resolver.
        /// </summary>
        public override void Dispose() { }  // the container belongs to the application
    }
}
