// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), built only for targets
// that are not Windows, where the real package throws PlatformNotSupportedException. It hands the
// work on to ASP.NET Core's Data Protection, with its key ring kept in this user's own folder, so
// what one user protects only that user (with that key ring) can read back. Windows builds keep
// the real package.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static readonly Lazy<IDataProtector> Protector = new(() =>
        DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BelteZa", "keys")))
            .CreateProtector("BelteZa.ProtectedData"));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => Protector.Value.CreateProtector(Convert.ToBase64String(optionalEntropy ?? [])).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => Protector.Value.CreateProtector(Convert.ToBase64String(optionalEntropy ?? [])).Unprotect(encryptedData);
}
