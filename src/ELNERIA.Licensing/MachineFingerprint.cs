/*
 * Derives a machine binding value as the SHA-256 of the trimmed, lowercased machine GUID and
 * product code joined by a bar, giving 64 lowercase hex characters, so one machine gets a
 * different value for each product.
 */
using System.Security.Cryptography;
using System.Text;

namespace ELNERIA.Licensing;

public static class MachineFingerprint
{
    public static string Compute(string machineGuid, string productCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineGuid);
        ArgumentException.ThrowIfNullOrWhiteSpace(productCode);
        var basis = $"{machineGuid.Trim().ToLowerInvariant()}|{productCode.Trim().ToLowerInvariant()}";
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(basis)));
    }
}
