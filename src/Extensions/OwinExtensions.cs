/*
 * Extension helpers over the OWIN environment. They write IdentityServer's request id, host and
 * base path entries, read the request id, and resolve services from the Autofac lifetime scope
 * stored in the context. Every method rejects a null context or environment with
 * ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using Autofac;
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Extensions;

using Microsoft.Owin;
using IdentityServer3.Core.Hosting;
using braneTra.Common;

namespace braneTra.Web.Extensions
{
    static class OwinExtensions
    {
        public static string GetRequestId(this IOwinContext context)
        {
            if (context == null) throw new ArgumentNullException("context");

            return context.Environment.GetRequestId();
        }

        public static void SetRequestId(this IDictionary<string, object> env, string id)
        {
            if (env == null) throw new ArgumentNullException("env");
            env["idsrv:RequestId"] = id;
        }

        public static void SetIdentityServerHost(this IDictionary<string, object> env, string value)
        {
            if (env == null) throw new ArgumentNullException("env");
            env["idsrv:IdentityServerHost"] = value;
        }

        public static void SetIdentityServerBasePath(this IDictionary<string, object> env, string value)
        {
            if (env == null) throw new ArgumentNullException("env");
            env["idsrv:IdentityServerBasePath"] = value;
        }

        public static T ResolveDependency<T>(this IOwinContext context)
        {
            if (context == null) throw new ArgumentNullException("context");

            // The cast throws if the resolved object is not a T; for a value-type T, an
            // unregistered type, which resolves to null, throws as well.
            return (T)ResolveDependency(context, typeof(T));
        }

        public static object ResolveDependency(this IOwinContext context, Type type)
        {
            if (context == null) throw new ArgumentNullException("context");

            // ResolveOptional returns null for a type that is not registered rather than throwing.
            var scope = context.Get<ILifetimeScope>("idsvr:autofac:OwinLifetimeScope");
            return scope.ResolveOptional(type);
        }
    }
}
