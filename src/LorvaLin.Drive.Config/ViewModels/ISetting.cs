using System.Text.Json.Nodes;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>
/// One editable setting, rendered as a control row.
/// </summary>
public interface ISetting
{
    string Key { get; }
    string Label { get; }

    /// <summary>Read-only display.</summary>
    bool IsLocked { get; }

    bool IsEditable { get; }

    /// <summary>User touched this field.</summary>
    bool Changed { get; }

    /// <summary>
    /// This interface declares no way back to editable.
    /// </summary>
    void MakeReadOnly();

    /// <summary>Serializes back to the setting's JSON shape.</summary>
    JsonNode ToJson();
}
