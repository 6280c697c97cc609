/*
 * Adds a User-Agent header built from this library's assembly name and four-part version, as
 * name/major.minor.build.revision, so that each request names the calling library.
 */
using System.Reflection;

using Flurl.Http;

namespace dalralia.login.eas.library
{
    public static class FlurlExtension
    {
        private static string AssemblyName { get => Assembly.GetAssembly(typeof(FlurlExtension)).GetName().Name; }
        private static string AssemblyVersion { get => Assembly.GetAssembly(typeof(FlurlExtension)).GetName().Version.ToString(4); }

        public static IFlurlRequest WithDefaultUserAgent(this IFlurlRequest req)
        {
            return req.WithHeader("User-Agent", $"{AssemblyName}/{AssemblyVersion}");
        }
    }
}
