/*
 * Fixed license period lengths in days, plus the name string of the Migration feature.
 */
namespace LorvaLin.Drive.Core.Licensing;

public static class LicensePeriods
{
    public const int TrialDays = 30;
    public const int TrialGraceDays = 7;
    public const int GraceDays = 30;
    public const int NoticeDays = 14;
}

public static class LicenseFeatures
{
    public const string Migration = "Migration";
}
