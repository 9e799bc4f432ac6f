/*
 * Builds a product label from a fixed name and the assembly version, which is resolved once when
 * the type initializes. The informational version is preferred over the assembly version, and the
 * result is stripped of suffixes and trailing zero parts.
 */
using System.Linq;
using System.Reflection;

namespace CyviLia.App.Services
{
    public static class AppVersionInfo
    {
        public const string ProductName = "SelviRo Restoran Menyu";
        public static string Version { get; } = ResolveVersion();
        public static string DisplayName => $"{ProductName} v{Version}";

        private static string ResolveVersion()
        {
            var assembly = typeof(AppVersionInfo).Assembly;
            var raw = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (raw == null)
            {
                raw = assembly.GetName().Version?.ToString() ?? "0.0.0";
            }

            // Keeps only the text before '+' and '-', so "1.2.0-beta+abc" becomes "1.2.0".
            var cleaned = raw
                .Split('+', 2)[0]
                .Split('-', 2)[0]
                .Trim();

            while (cleaned.EndsWith(".0", System.StringComparison.Ordinal) &&
                   cleaned.Count(ch => ch == '.') > 1)
            {
                cleaned = cleaned[..^2];
            }

            return string.IsNullOrWhiteSpace(cleaned) ? "0.0.0" : cleaned;
        }
    }
}
