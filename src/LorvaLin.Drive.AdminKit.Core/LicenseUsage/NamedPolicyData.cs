namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// Fall B· Unternehmensanwendung: ob „Zuweisung erforderlich“ aktiv ist und wie viele
/// Benutzer und Gruppen an ihr zugewiesen sind. Gruppenzuweisungen werden nicht aufgelöst.
public sealed record AssignmentInfo(bool AssignmentRequired, int Users, int Groups);
