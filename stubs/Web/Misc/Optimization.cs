// Stand-in for System.Web.Optimization (Microsoft ASP.NET Web Optimization): bundles rendered as one tag per included file on disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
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

        public IReadOnlyList<string> IncludedVirtualPaths => _includes;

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

        public IEnumerable<string> EnumerateFiles()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var include in _includes)
                foreach (var f in Expand(include))
                    if (seen.Add(f)) yield return f;
        }

        static IEnumerable<string> Expand(string include)
        {
            int slash = include.LastIndexOf('/');
            string dir = include.Substring(0, slash), name = include.Substring(slash + 1);
            if (name.IndexOf('*') < 0 && name.IndexOf("{version}", StringComparison.OrdinalIgnoreCase) < 0)
            {
                var physical = MapPath(include);
                if (physical == null || File.Exists(physical)) yield return include;
                yield break;
            }
            var physicalDir = MapPath(dir);
            if (physicalDir == null || !Directory.Exists(physicalDir)) yield break;
            var rx = new Regex("^" + string.Concat(Regex.Split(name, @"(\*|\{version\})", RegexOptions.IgnoreCase).Select(part =>
                part == "*" ? ".*" : part.Equals("{version}", StringComparison.OrdinalIgnoreCase) ? @"\d+(?:\.\d+){1,3}(?:-[0-9A-Za-z][0-9A-Za-z.-]*)?" : Regex.Escape(part))) + "$",
                RegexOptions.IgnoreCase);
            var files = Directory.GetFiles(physicalDir).Select(System.IO.Path.GetFileName)
                .Where(f => rx.IsMatch(f) && !IsAlwaysIgnored(f)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            // Of x.js and x.min.js (or .css) keep one: the minified file when optimizing, else the plain one.
            var names = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var ext = System.IO.Path.GetExtension(f);
                var stem = f.Substring(0, f.Length - ext.Length);
                bool isMin = stem.EndsWith(".min", StringComparison.OrdinalIgnoreCase);
                var other = isMin ? stem.Substring(0, stem.Length - 4) + ext : stem + ".min" + ext;
                if (names.Contains(other) && isMin != BundleTable.EnableOptimizations) continue;
                yield return dir + "/" + f;
            }
        }

        static bool IsAlwaysIgnored(string file) =>
            file.EndsWith(".intellisense.js", StringComparison.OrdinalIgnoreCase) || file.EndsWith("-vsdoc.js", StringComparison.OrdinalIgnoreCase);

        internal static string MapPath(string virtualPath)
        {
            string mapped = null;
            try { mapped = HostingEnvironment.MapPath(virtualPath); } catch (Exception) { }  // not hosted
            if (string.IsNullOrEmpty(mapped) && HttpRuntime.AppDomainAppPath != null && virtualPath.StartsWith("~/", StringComparison.Ordinal))
                mapped = System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.Substring(2).Replace('/', System.IO.Path.DirectorySeparatorChar));  // Mono maps only inside a request
            return string.IsNullOrEmpty(mapped) ? null : mapped;
        }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath) : base(virtualPath) { }
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string virtualPath) : base(virtualPath) { }
    }

    public class BundleCollection : IEnumerable<Bundle>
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

        public void Clear() { lock (_bundles) _bundles.Clear(); }

        public IEnumerator<Bundle> GetEnumerator() { lock (_bundles) return _bundles.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();

        /// <summary>Chooses x.min.js over x.js among wildcard matches; files are always served one by one.</summary>
        public static bool EnableOptimizations { get; set; }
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
                foreach (var url in (bundle != null ? bundle.EnumerateFiles() : new[] { path }).Select(ResolveUrl))
                    if (seen.Add(url)) sb.AppendFormat(tagFormat, HttpUtility.HtmlAttributeEncode(url)).Append(Environment.NewLine);
            }
            return new HtmlString(sb.ToString());
        }

        public static string ResolveUrl(string path) =>
            path.StartsWith("~/", StringComparison.Ordinal) || path == "~" ? VirtualPathUtility.ToAbsolute(path) : path;
    }

    public static class Scripts
    {
        public static string DefaultTagFormat { get; set; } = "<script src=\"{0}\"></script>";
        public static IHtmlString Render(params string[] paths) => TagRenderer.Render(DefaultTagFormat, paths);
        public static IHtmlString RenderFormat(string tagFormat, params string[] paths) => TagRenderer.Render(tagFormat, paths);
    }

    public static class Styles
    {
        public static string DefaultTagFormat { get; set; } = "<link href=\"{0}\" rel=\"stylesheet\"/>";
        public static IHtmlString Render(params string[] paths) => TagRenderer.Render(DefaultTagFormat, paths);
        public static IHtmlString RenderFormat(string tagFormat, params string[] paths) => TagRenderer.Render(tagFormat, paths);
    }
}
