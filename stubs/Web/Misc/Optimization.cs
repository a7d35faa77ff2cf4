// Stand-in for System.Web.Optimization (Microsoft ASP.NET Web Optimization): bundles rendered as one tag per included file on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Hosting;

namespace System.Web.Optimization
{
    public class Bundle
    {
        readonly List<string> _includes = new List<string>();

        public Bundle(string virtualPath)
        {
            if (string.IsNullOrEmpty(virtualPath)) throw new ArgumentNullException(nameof(virtualPath));
            Path = virtualPath;
        }

        public string Path { get; }

        public virtual Bundle Include(params string[] virtualPaths)
        {
            foreach (var p in virtualPaths ?? new string[0])
            {
                if (string.IsNullOrEmpty(p)) throw new ArgumentException("A bundle include path is empty.", nameof(virtualPaths));
                if (!p.StartsWith("~/", StringComparison.Ordinal)) throw new ArgumentException("Only application relative URLs (~/url) are allowed: " + p, nameof(virtualPaths));
                _includes.Add(p);
            }
            return this;
        }

        /// <summary>The included files that exist on disk.</summary>
        public IEnumerable<string> EnumerateFiles()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var include in _includes)
            {
                var physical = MapPath(include);
                // Paths are matched literally, so an include with a {version} token or a *
                // wildcard, which System.Web.Optimization expands, names no file and is dropped
                // wherever the path can be mapped.
                if ((physical == null || File.Exists(physical)) && seen.Add(include)) yield return include;
            }
        }

        internal static string MapPath(string virtualPath)
        {
            string mapped = null;
            try { mapped = HostingEnvironment.MapPath(virtualPath); } catch (Exception) { }  // not hosted
            if (string.IsNullOrEmpty(mapped) && HttpRuntime.AppDomainAppPath != null && virtualPath.StartsWith("~/", StringComparison.Ordinal))
                mapped = System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.Substring(2).Replace('/', System.IO.Path.DirectorySeparatorChar));  // Mono maps only inside a request
            return string.IsNullOrEmpty(mapped) ? null : mapped;
        }
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string virtualPath) : base(virtualPath) { }
    }

    public class BundleCollection
    {
        readonly List<Bundle> _bundles = new List<Bundle>();

        public void Add(Bundle bundle)
        {
            if (bundle == null) throw new ArgumentNullException(nameof(bundle));
            lock (_bundles)
            {
                _bundles.RemoveAll(b => string.Equals(b.Path, bundle.Path, StringComparison.OrdinalIgnoreCase));
                _bundles.Add(bundle);
            }
        }

        public Bundle GetBundleFor(string bundleVirtualPath)
        {
            lock (_bundles) return _bundles.FirstOrDefault(b => string.Equals(b.Path, bundleVirtualPath, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
    }

    static class TagRenderer
    {
        public static IHtmlString Render(string tagFormat, string[] paths)
        {
            var sb = new StringBuilder();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths ?? new string[0])
            {
                if (string.IsNullOrEmpty(path)) continue;
                var bundle = BundleTable.Bundles.GetBundleFor(path);
                // A bundle always expands into its files, as System.Web.Optimization does only
                // when optimizations are off; otherwise it renders one versioned bundle URL.
                foreach (var url in (bundle != null ? bundle.EnumerateFiles() : new[] { path }).Select(ResolveUrl))
                    if (seen.Add(url)) sb.AppendFormat(tagFormat, HttpUtility.HtmlAttributeEncode(url)).Append(Environment.NewLine);
            }
            return new HtmlString(sb.ToString());
        }

        public static string ResolveUrl(string path) =>
            path.StartsWith("~/", StringComparison.Ordinal) || path == "~" ? VirtualPathUtility.ToAbsolute(path) : path;
    }

    public static class Styles
    {
        public static string DefaultTagFormat { get; set; } = "<link href=\"{0}\" rel=\"stylesheet\"/>";
        public static IHtmlString Render(params string[] paths) => TagRenderer.Render(DefaultTagFormat, paths);
    }
}
