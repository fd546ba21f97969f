/*
 * Keeps the trial start in two places: an install value in the 64-bit HKLM registry, which is only
 * read here, and a DPAPI-encrypted JSON file under common application data. Expected failures
 * become null on read and false on write, so TrialPeriod can fall back to the other source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LorvaLin.Drive.Licensing;

/// <summary>Speicher des Testzeitraums (HKLM-Wert + Datei), DPAPI-verschlüsselt.</summary>
public sealed class WindowsTrialStore : ITrialStore {
    public const string InstallValueName = "TrialStartUtc";

    /// <summary>
    /// Without a directory argument, the file goes to a fixed subfolder of CommonApplicationData,
    /// which is machine-wide rather than per user.
    /// </summary>
    public WindowsTrialStore(string? directory = null) =>
        Directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dorsaria", "lorvalin.drive");

    public string Directory { get; }

    public string FilePath => Path.Combine(Directory, "trial.dat");

    public DateTimeOffset? ReadInstallStart() {
        try {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\dorsaria\LorvaLin.Drive");
            // Only a string value is accepted. It is parsed invariantly, a timestamp without an
            // offset is taken as UTC, and the result is converted to UTC. A missing key, another
            // value type or unparsable text yields null.
            return key?.GetValue(InstallValueName) is string s && DateTimeOffset.TryParse(
                s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                ? d : null;
        } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) {
            return null;
        }
    }

    public TrialData? ReadFile() {
        try {
            if (!File.Exists(FilePath)) return null;
            // LocalMachine scope lets any account on this machine decrypt the file, but the
            // Entropy bytes must match those used when writing. A failed decryption ends in the
            // catch and returns null.
            using var doc = JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.LocalMachine));
            var start = doc.RootElement.GetProperty("start").GetDateTimeOffset();
            // The seen field is optional. A missing property and the JSON null written for an
            // absent value both give null.
            DateTimeOffset? seen = doc.RootElement.TryGetProperty("seen", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetDateTimeOffset() : null;
            return new TrialData(start, seen);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or KeyNotFoundException or FormatException or InvalidOperationException) {
            return null;
        }
    }

    public bool TryWriteFile(TrialData data) {
        try {
            EnsureSharedDirectory(Directory);
            // Timestamps use the round-trip "O" format, which GetDateTimeOffset in ReadFile reads
            // back.
            var json = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string?> {
                ["start"] = data.StartUtc.ToString("O", CultureInfo.InvariantCulture),
                ["seen"] = data.LatestSeenUtc?.ToString("O", CultureInfo.InvariantCulture),
            });
            var tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(json, Entropy, DataProtectionScope.LocalMachine));
            // Writing to a temporary file first and then replacing trial.dat keeps a failed write
            // from leaving a truncated trial.dat.
            File.Move(tmp, FilePath, overwrite: true);
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) {
            return false;
        }
    }

    public string Describe() => FilePath;

    /// <summary>Legt das gemeinsame Verzeichnis an und gibt der Gruppe der Benutzer Änderungsrechte darauf.</summary>
    internal static void EnsureSharedDirectory(string path) {
        // An existing directory is left untouched, so the access rule is only added when this call
        // creates the directory.
        if (System.IO.Directory.Exists(path)) return;
        System.IO.Directory.CreateDirectory(path);
        try {
            var info = new DirectoryInfo(path);
            var acl = info.GetAccessControl();
            // Grants Modify to the built-in Users group, inherited by subfolders and files, so
            // accounts other than the creator can rewrite trial.dat. If setting the rule fails,
            // the error is ignored and the directory stays as created.
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(acl);
        } catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or IOException or PlatformNotSupportedException) {
        }
    }

    /// <summary>
    /// Changing these bytes makes every existing trial file fail to decrypt, which ReadFile reports
    /// as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LorvaLin.Drive.Trial.v1");
}
