using ELNERIA.Licensing.Crypto;

namespace LorvaLin.Drive.Licensing;

/// <summary>
/// Öffentliche Schlüssel zur Prüfung der Drive-Lizenzschlüssel sowie zugehörige Angaben.
/// </summary>
public static class ProductKeys
{
    /// <summary>Drive-Produktcode in der Lizenz-Payload.</summary>
    public const string ProductCode = "lorvalin.drive";

    /// <summary>Kid für Testschlüssel (nicht festgelegt).</summary>
    public const string? TrialKid = null;

    /// <summary>Alle akzeptierten öffentlichen Schlüssel (Kid, PEM).</summary>
    public static readonly IReadOnlyList<LicensePublicKey> All = new[]
    {
        new LicensePublicKey("drive-2026a", """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmt1CzBeNzOiw+q5LU1sbz7AjKP01
2NxEp95IVIlSRrMW1s2PeXAduq7FEVrJrD/1MCggR46G/FgGje61kP5/bA==
-----END PUBLIC KEY-----
"""),
        new LicensePublicKey("drive-express-2026a", """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpseCkT+ltbNeXa6wfnh/TkUbEHA9
cZljKSbmr/CvfLTDZRMlJBJo0yEU9K7QUqIVXkH5aM2YS5p7QEyA53FLZw==
-----END PUBLIC KEY-----
"""),
    };

    /// <summary>Bekannt widerrufene Kids (derzeit keine).</summary>
    public static readonly IReadOnlyList<string> Revoked = Array.Empty<string>();

    /// <summary>Zuordnung von Kids zu Editionen.</summary>
    public static readonly IReadOnlyDictionary<string, string> EditionKids = new Dictionary<string, string>
    {
        ["drive-express-2026a"] = "Express",
    };
}
