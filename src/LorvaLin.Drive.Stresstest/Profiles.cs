/*
 * Turns a profile, plus the Word and disruption switches, into a list of operation types paired
 * with integer weights. The order of the entries follows the order of the Add calls. Massenkopie
 * and Gross ignore both switches. Office reads only the Word switch. Every other profile shares
 * the gemischt mix. LargeSizes is a fixed list of byte counts around 2^31 and 2^32, plus 10
 * billion and zero.
 */
namespace LorvaLin.Drive.Stresstest;

/// <summary>Die Profile und ihre Operations-Gewichte.</summary>
internal static class Profiles
{
    /// <summary>Hinweis, falls ein Profil fehlt. Alle Profile liefern Gewichte.</summary>
    public static string? NotYetAvailable(Profile p) => null;

    /// <summary>Operations-Gewichte je Profil; Gewichte ≤ 0 werden ausgelassen.</summary>
    public static IReadOnlyList<(OpType Type, int Weight)> Weights(Profile profile, bool word, bool disruptions)
    {
        var w = new List<(OpType, int)>();
        // Add drops weights of zero or less, so a weight can be switched off by setting it to 0.
        // All the literal weights below are positive.
        void Add(OpType t, int weight) { if (weight > 0) w.Add((t, weight)); }

        switch (profile)
        {
            case Profile.Klein:
                Add(OpType.Create, 60); Add(OpType.Overwrite, 20); Add(OpType.Append, 10); Add(OpType.ModifyMiddle, 10);
                Add(OpType.CopyWithin, 10); Add(OpType.CopyFromLocal, 10);
                Add(OpType.Rename, 16); Add(OpType.Move, 12); Add(OpType.RenameFolder, 4); Add(OpType.MoveFolder, 2);
                Add(OpType.Delete, 16); Add(OpType.DeleteFolder, 2);
                Add(OpType.ThousandFiles, 1); Add(OpType.DeepPaths, 4); Add(OpType.InvalidName, 1);
                Add(OpType.ReadVerify, 20);
                Add(OpType.ExclusiveLock, 4);
                break;
            // The three weights add up to 100, so Create makes up 90 of every 100 units of weight.
            case Profile.Massenkopie:
                Add(OpType.Create, 90); Add(OpType.CopyFromLocal, 5); Add(OpType.ReadVerify, 5);
                break;
            case Profile.Gross:
                Add(OpType.Create, 30); Add(OpType.ReadVerify, 20); Add(OpType.Rename, 10); Add(OpType.Move, 10);
                Add(OpType.CopyWithin, 5); Add(OpType.Delete, 15); Add(OpType.Append, 5);
                break;
            case Profile.Office:
                Add(OpType.WordPattern, 30); Add(OpType.ExcelPattern, 20); Add(OpType.Create, 15); Add(OpType.ReadVerify, 20);
                Add(OpType.Rename, 5); Add(OpType.Delete, 5); Add(OpType.ExclusiveLock, 5); Add(OpType.CopyWithin, 5);
                // With --word, Office gains WordCom 10 and ExcelCom 6, raising its total weight
                // from 105 to 121.
                if (word) { Add(OpType.WordCom, 10); Add(OpType.ExcelCom, 6); }
                break;
            case Profile.Gemischt:
            case Profile.Boese:
            // Abmeldung, Notaus and any unlisted profile fall through to this mix. Its base
            // weights sum to 195, so Create is 50 of 195. --word adds 10, and disruptions add 6
            // more.
            default:
                Add(OpType.Create, 50); Add(OpType.Overwrite, 16); Add(OpType.Append, 8); Add(OpType.ModifyMiddle, 8);
                Add(OpType.CopyWithin, 8); Add(OpType.CopyFromLocal, 8);
                Add(OpType.Rename, 14); Add(OpType.Move, 10); Add(OpType.RenameFolder, 4); Add(OpType.MoveFolder, 2);
                Add(OpType.Delete, 14); Add(OpType.DeleteFolder, 2);
                Add(OpType.ThousandFiles, 1); Add(OpType.DeepPaths, 4); Add(OpType.InvalidName, 2);
                Add(OpType.WordPattern, 12); Add(OpType.ExcelPattern, 8); Add(OpType.ReadVerify, 20);
                Add(OpType.ExclusiveLock, 4);
                if (word) { Add(OpType.WordCom, 6); Add(OpType.ExcelCom, 4); }
                // TwoWriters appears only in this mix. Because Options.Parse sets disruptions for
                // Boese, Boese always includes it, while Gemischt needs --stoerungen.
                if (disruptions) Add(OpType.TwoWriters, 6);
                break;
        }
        return w;
    }

    /// <summary>Große Dateigrößen in Byte rund um die 2-GB- und 4-GB-Grenze.</summary>
    public static readonly long[] LargeSizes = [int.MaxValue, int.MaxValue + 1L, int.MaxValue + 2L, 4294967297L, 10000000000L, 0L];
}
