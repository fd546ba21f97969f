namespace LorvaLin.Drive.FileSystem.Write;

/// <summary>
/// Error in the virtual namespace, carrying a Win32 error code.
/// </summary>
public class NamespaceException : Exception
{
    public const int FileNotFound = 2;       // ERROR_FILE_NOT_FOUND
    public const int PathNotFound = 3;       // ERROR_PATH_NOT_FOUND
    public const int AccessDenied = 5;       // ERROR_ACCESS_DENIED
    public const int NotSameDevice = 17;     // ERROR_NOT_SAME_DEVICE (move between drives)
    /// <summary>
    /// Windows reports 80 when creating a file that exists and 183 for existing directories or
    /// rename targets.
    /// </summary>
    public const int FileExists = 80;        // ERROR_FILE_EXISTS
    public const int DirNotEmpty = 145;      // ERROR_DIR_NOT_EMPTY
    public const int AlreadyExists = 183;    // ERROR_ALREADY_EXISTS
    public const int InvalidName = 123;      // ERROR_INVALID_NAME (unter Windows nicht erlaubter Name)
    public const int PathTooLong = 206;      // ERROR_FILENAME_EXCED_RANGE

    /// <summary>
    /// The code is stored only in Win32Error; HResult keeps its default.
    /// </summary>
    public NamespaceException(int win32Error, string message) : base(message)
    {
        Win32Error = win32Error;
    }

    public int Win32Error { get; }
}
