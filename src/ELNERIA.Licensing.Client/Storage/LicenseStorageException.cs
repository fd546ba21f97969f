using System;

namespace ELNERIA.Licensing.Client.Storage;

/// <summary>Raised when a storage area is unusable or its content is corrupted.</summary>
public sealed class LicenseStorageException : Exception
{
    /// <summary>
    /// The inner exception is optional. Null means there is no underlying cause.
    /// </summary>
    public LicenseStorageException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
