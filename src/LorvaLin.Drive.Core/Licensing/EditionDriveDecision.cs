/*
 * Pairs a configured drive with its mount outcome and reason, deriving writability, counting and
 * selectability from both.
 */
namespace LorvaLin.Drive.Core.Licensing;

/// <summary>Eine Entscheidung über ein Laufwerk: Eintrag, Montage und Grund.</summary>
public sealed record EditionDriveDecision(
    EditionDrive Drive,
    EditionMount Mount,
    EditionDriveReason Reason)
{
    public bool Writable => Mount is EditionMount.Unchanged
        && !Drive.ConfiguredReadOnly && !Drive.Blocked;

    public bool Counted => Mount is EditionMount.Unchanged && !Drive.Blocked;

    /// <summary>
    /// A drive not mounted unchanged still stays selectable when its reason is Count.
    /// </summary>
    public bool Selectable => Counted || Reason is EditionDriveReason.Count;

    public string ReasonText => EditionDrives.ReasonText(Reason, Mount);
}
