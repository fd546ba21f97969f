namespace LorvaLin.Drive.Ipc;

/// <summary>Eine wirksame Einstellung im Agent-Status: Gruppe, Name, Wert als Text und Herkunft („Richtlinie“, „Standard“, …).</summary>
public sealed record SettingDto(string Group, string Name, string Value, string Source);
