namespace ELNERIA.Licensing.Client;

/// <summary>Liefert die stabile Maschinen-Kennung.</summary>
public interface IMachineIdProvider
{
    /// <summary>Gibt die Maschinen-Kennung zurück (die MachineGuid ohne geschweifte Klammern, Kleinschrift).</summary>
    string? GetMachineGuid();
}
