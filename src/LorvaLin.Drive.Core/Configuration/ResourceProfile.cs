/*
 * Turns a resource profile into request limits, preload parallelism and delta polling intervals,
 * and renders those values as a German description for display.
 */
namespace LorvaLin.Drive.Core.Configuration;

public sealed record ResourceProfileValues(ResourceProfile Profile, int MaxConcurrentRequests, int BackgroundFolderParallelism, TimeSpan DriveDeltaInterval, TimeSpan TeamsDeltaInterval)
{
    /// <summary>
    /// Sparsam gets the highest threshold. A value built directly from a profile outside the three
    /// named ones gets 2048.
    /// </summary>
    public int VolumeWarningMB => Profile switch
    {
        ResourceProfile.Sparsam => 4096,
        ResourceProfile.Leistung => 1024,
        _ => 2048,
    };

    /// <summary>
    /// Any profile other than Sparsam or Leistung gets the Standard numbers, and its Profile is
    /// also set to Standard.
    /// </summary>
    public static ResourceProfileValues For(ResourceProfile profile)
    {
        return profile switch
        {
            ResourceProfile.Sparsam => new ResourceProfileValues(profile, 2, 1, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(120)),
            ResourceProfile.Leistung => new ResourceProfileValues(profile, 8, 4, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)),
            _ => new ResourceProfileValues(ResourceProfile.Standard, 4, 3, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)),
        };
    }

    public static string DisplayName(ResourceProfile profile)
    {
        return profile switch
        {
            ResourceProfile.Sparsam => "Sparsam",
            ResourceProfile.Leistung => "Leistung",
            _ => "Standard",
        };
    }

    /// <summary>
    /// The background limit is half the request limit and at least 1. Sparsam gives 2/2 = 1,
    /// Standard 2 and Leistung 4. The intervals are shown in whole seconds.
    /// </summary>
    public string Description =>
        $"höchstens {MaxConcurrentRequests} gleichzeitige Anfragen an SharePoint je Benutzer (Hintergrundarbeit höchstens {Math.Max(1, MaxConcurrentRequests / 2)}), {BackgroundFolderParallelism} Ordner parallel beim Vorladen, Änderungsabgleich alle {DriveDeltaInterval.TotalSeconds:0} s (Zuordnungen, OneDrive) bzw. {TeamsDeltaInterval.TotalSeconds:0} s (Team-Ordner)";
}
