using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ELNERIA.Licensing.Client;

/// <summary>
/// The build date of the running product, read from the entry assembly's <see cref="AssemblyMetadataAttribute"/>
/// with key <see cref="MetadataKey"/> (a round-trip-format date string).
/// </summary>
public static class BuildInfo
{
    /// <summary>The <c>AssemblyMetadataAttribute</c> key the build date is stored under.</summary>
    public const string MetadataKey = "UBLicensing.BuildDate";

    /// <summary>The build date of the entry assembly.</summary>
    public static DateTimeOffset? BuildDate => Assembly.GetEntryAssembly() is { } assembly ? GetBuildDate(assembly) : null;

    /// <summary>Reads the build date from the given assembly.</summary>
    public static DateTimeOffset? GetBuildDate(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Returns null when the attribute is missing or its value does not parse. A value without
        // an offset is read as UTC, and every result is normalized to a UTC offset.
        return assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                       .FirstOrDefault(a => a.Key == MetadataKey)?.Value
                   is { } raw && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
               ? date
               : null;
    }
}
