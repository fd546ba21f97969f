/*
 * Looks up command-line options by name in any casing. A value is the argument that follows the
 * name unless that one starts with "--". Integers fall back when missing or not a number.
 */
using System.Globalization;

namespace LorvaLin.Drive.AdminKit.Cli;

internal sealed class Args(string[] args) {
    public string? Value(string name) {
        var i = Array.FindIndex(args, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));

        // Only the first match counts, and a name given last has no value.
        return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[i + 1]
            : null;
    }

    public bool Has(string name) => args.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));

    public int Int(string name, int fallback)
        => Value(name) is { } v && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : fallback;
}
