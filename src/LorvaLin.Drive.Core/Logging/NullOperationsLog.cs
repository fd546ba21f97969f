/*
 * Implements IOperationsLog as a no-op, with one shared instance for places that need a log but no
 * output.
 */
namespace LorvaLin.Drive.Core.Logging;

/// <summary>Eine Protokollierung, die nichts schreibt.</summary>
public sealed class NullOperationsLog : IOperationsLog
{
    public static readonly NullOperationsLog Instance = new();

    public void Write(
        OperationsEvent id,
        LogSeverity severity,
        string? message,
        long? count = null,
        long? bytes = null)
    {
    }
}
