/*
 * Supplies the version shown in the UI and the URL of the update feed, each with ordered
 * fallbacks.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Slicinator.Services;

public static class AppUpdateService
{
    public const string DefaultUpdateUrl = "https://updates.example/releases/slicinator/win";

    private const string UpdateUrlEnvironmentVariable = "SLICINATOR_UPDATE_URL";
    private const string UpdateUrlMetadataKey = "SlicinatorUpdateUrl";

    public static string DisplayVersion
    {
        get
        {
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(version))
            {
                // Drops build metadata after '+', so "1.2.3+abc" becomes "1.2.3". If that leaves
                // nothing, the assembly version is used, then "Unknown".
                var metadataIndex = version.IndexOf('+');
                if (metadataIndex >= 0)
                {
                    version = version[..metadataIndex];
                }
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                version = assembly.GetName().Version?.ToString();
            }

            return string.IsNullOrWhiteSpace(version) ? "Unknown" : version;
        }
    }

    public static string GetUpdateUrl()
    {
        var environmentOverride = Environment.GetEnvironmentVariable(UpdateUrlEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(environmentOverride))
        {
            return environmentOverride;
        }

        // Precedence runs environment variable, then assembly metadata, then the default. A
        // metadata entry with an empty value is not null, so it is returned as-is, and the runner
        // treats it as "not configured".
        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == UpdateUrlMetadataKey)?.Value
            ?? DefaultUpdateUrl;
    }
}
