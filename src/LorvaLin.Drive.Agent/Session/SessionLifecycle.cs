/*
 * Declares LogoffOutcome, the four results a logoff drain can report, with implicit values zero to
 * three.
 */
using Microsoft.Win32;
using LorvaLin.Drive.Agent.Performance;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.Logging;

namespace LorvaLin.Drive.Agent.Session;

/// <summary>Outcome of a logoff drain.</summary>
public enum LogoffOutcome
{
    NothingPending,
    Finished,
    TimedOut,
    ClosedWithRest
}
