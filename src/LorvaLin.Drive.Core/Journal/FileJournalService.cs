/*
 * Defines the states of a journal entry and the step types, whose explicit values start at 1.
 */
namespace LorvaLin.Drive.Core.Journal;

public enum JournalState
{
    Pending,
    InProgress,
    Completed,
    Failed,
    Conflict,
    BackedUp,
    Superseded,
    LocalOnly
}

public enum JournalStepType
{
    Upload = 1,
    Rename = 2,
    Delete = 3,
    SetMetadata = 4,
    CreateFolder = 5
}
