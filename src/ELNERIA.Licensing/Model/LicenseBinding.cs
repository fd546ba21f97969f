/*
 * Describes the JSON shape of a license binding and its options: a binding has a type and a list
 * of string values, and each option has a required code plus an optional quantity, end date, run
 * count and cap.
 */
using System.Text.Json.Serialization;

namespace ELNERIA.Licensing.Model;

public sealed record LicenseBinding
{
    /// <summary>
    /// A shared instance with the default type and an empty value list.
    /// </summary>
    public static LicenseBinding None { get; } = new();

    [JsonPropertyName("type")]
    public BindingType Type { get; init; }

    [JsonPropertyName("values")]
    public IReadOnlyList<string> Values { get; init; } = [];

    public static LicenseBinding Of(BindingType type, params string[] values) => new() { Type = type, Values = values };
}

public sealed record LicenseOption
{
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    [JsonPropertyName("qty")]
    public int? Quantity { get; init; }

    [JsonPropertyName("until")]
    public DateOnly? Until { get; init; }

    [JsonPropertyName("runs")]
    public int? Runs { get; init; }

    [JsonPropertyName("cap")]
    public int? Cap { get; init; }
}
