/*
 * Defines the stress test's operation kinds and its named run profiles as enums.
 */
namespace LorvaLin.Drive.Stresstest;

// Die Operationen des Stresstests.
internal enum OpType
{
    /// <summary>
    /// Each operation has an explicit number from 0 to 21, so reordering or inserting members
    /// leaves the existing numbers unchanged.
    /// </summary>
    Create = 0, Overwrite = 1, Append = 2, ModifyMiddle = 3, CopyWithin = 4,
    CopyFromLocal = 5, RenameFolder = 6, MoveFolder = 7, DeleteFolder = 8,
    Rename = 9, Move = 10, Delete = 11, ThousandFiles = 12, DeepPaths = 13,
    InvalidName = 14, WordPattern = 15, ExcelPattern = 16, ReadVerify = 17,
    ExclusiveLock = 18, WordCom = 19, ExcelCom = 20, TwoWriters = 21,
}

// Programm-Profile.
internal enum Profile { Klein, Gross, Office, Gemischt, Boese, Massenkopie, Abmeldung, Notaus }
