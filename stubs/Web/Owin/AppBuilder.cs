// Stand-in for Owin (IAppBuilder) and Microsoft.Owin's builder pieces: OwinStartupAttribute, OwinMiddleware, AppBuilder, app.Use/Map.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    /// <summary>Collects the middlewares of an application; Configuration(IAppBuilder) fills it.</summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(object middleware, params object[] args);
        IAppBuilder New();
    }

    public static class AppBuilderUseExtensions
    {
        /// <summary>Adds an inline middleware: handler(context, next).</summary>
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            return app.Use(new Func<OwinMiddleware, OwinMiddleware>(next => new InlineMiddleware(next, handler)));
        }

        /// <summary>Runs the branch for paths under pathMatch (moved into PathBase); its end answers 404.</summary>
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            var match = new PathString(pathMatch);
            var branch = (Microsoft.Owin.Builder.AppBuilder)app.New();
            configuration(branch);
            var first = branch.BuildMiddleware(new NotFoundMiddleware());
            return app.Use(async (IOwinContext ctx, Func<Task> next) =>
            {
                var path = ctx.Request.Path; var pathBase = ctx.Request.PathBase;
                if (!path.StartsWithSegments(match)) { await next(); return; }
                ctx.Request.PathBase = pathBase + match;
                ctx.Request.Path = new PathString(path.Value.Substring(match.Value.Length));
                try { await first.Invoke(ctx); }
                finally { ctx.Request.PathBase = pathBase; ctx.Request.Path = path; }
            });
        }
    }
}

namespace Microsoft.Owin
{
    /// <summary>Names the class whose Configuration(IAppBuilder) method sets up the OWIN pipeline.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
        {
            StartupType = startupType ?? throw new ArgumentNullException(nameof(startupType));
        }

        public Type StartupType { get; }
    }

    /// <summary>Base class of a middleware that gets the next one in its constructor.</summary>
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next) { Next = next; }
        protected OwinMiddleware Next { get; set; }
        public abstract Task Invoke(IOwinContext context);
    }

    internal sealed class InlineMiddleware : OwinMiddleware
    {
        private readonly Func<IOwinContext, Func<Task>, Task> _handler;

        public InlineMiddleware(OwinMiddleware next, Func<IOwinContext, Func<Task>, Task> handler) : base(next)
        {
            _handler = handler;
        }

        public override Task Invoke(IOwinContext context)
        {
            return _handler(context, () => Next != null ? Next.Invoke(context) : Task.CompletedTask);
        }
    }

    /// <summary>Ends a pipeline built outside a host: nothing handled the request, so 404.</summary>
    internal sealed class NotFoundMiddleware : OwinMiddleware
    {
        public NotFoundMiddleware() : base(null) { }
        public override Task Invoke(IOwinContext context)
        {
            context.Response.StatusCode = 404;
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Owin.Builder
{
    using global::Owin;

    /// <summary>
    /// Keeps the middlewares in the order they were added. A middleware is an OwinMiddleware type
    /// (constructed with next plus the Use arguments), a Func&lt;OwinMiddleware, OwinMiddleware&gt;
    /// or an inline handler.
    /// </summary>
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<OwinMiddleware, OwinMiddleware>> _factories = new List<Func<OwinMiddleware, OwinMiddleware>>();

        public AppBuilder() : this(new Dictionary<string, object>(StringComparer.Ordinal)) { }

        private AppBuilder(IDictionary<string, object> properties)
        {
            Properties = properties;
        }

        public IDictionary<string, object> Properties { get; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            if (middleware == null) throw new ArgumentNullException(nameof(middleware));
            _factories.Add(ToFactory(middleware, args ?? new object[0]));
            return this;
        }

        public IAppBuilder New()
        {
            return new AppBuilder(Properties);
        }

        /// <summary>Creates the middleware instances in front of <paramref name="terminal"/> and returns the first one.</summary>
        public OwinMiddleware BuildMiddleware(OwinMiddleware terminal)
        {
            var current = terminal;
            for (int i = _factories.Count - 1; i >= 0; i--)
            {
                current = _factories[i](current);
            }
            return current;
        }

        private static Func<OwinMiddleware, OwinMiddleware> ToFactory(object middleware, object[] args)
        {
            switch (middleware)
            {
                case Func<OwinMiddleware, OwinMiddleware> factory:
                    return factory;
                case Type type when typeof(OwinMiddleware).IsAssignableFrom(type):
                    return next => (OwinMiddleware)Activator.CreateInstance(type, new object[] { next }.Concat(args).ToArray());
                case Func<IOwinContext, Func<Task>, Task> handler:
                    // A typed lambda passed to Use binds to this method under newer C#.
                    return next => new InlineMiddleware(next, handler);
                default:
                    throw new NotSupportedException("Unsupported middleware: " + middleware.GetType().FullName);
            }
        }
    }
}
