/*
 * Builds the access guard and its records for the WPF app, storing each record as Base64 text of
 * DPAPI-encrypted UTF-8, tied to the current user and a fixed entropy. WpfDataLocations adds one
 * more LocalApplicationData folder to the core directory list, and WpfLocalDataEraser erases
 * through a guard made by Create.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;

namespace GarvaRio.WPF.Security;

public sealed class WpfDataLocations : CoreDataLocations
{
    public override IEnumerable<string> Directories =>
        base.Directories.Append(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RNChat"));
}

public static class WpfAccessGuard
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarvaRio.AccessGuard");

    public static AccessGuard Create(string identityAuthority)
    {
        // The status record lives in the guard's default status folder, which is also handed to
        // the guard.
        var folder = AccessGuard.DefaultStatusFolder;
        return new AccessGuard(
            new WpfDataLocations(),
            ProtectedRecord(Path.Combine(folder, "access-check.dat")),
            identityAuthority,
            folder);
    }

    public static IAccessRecordStore CreateRegistrationRecord() =>
        ProtectedRecord(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Telnotor", "registration-check.dat"));

    private static FileAccessRecordStore ProtectedRecord(string path) => new(
        path,
        plain => Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser)),
        stored =>
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                // Bad Base64, or data that cannot be decrypted such as a record written by another
                // Windows user, yields null instead of throwing; other exceptions still propagate.
                return null;
            }
        });
}

public sealed class WpfLocalDataEraser : ILocalDataEraser
{
    public Task EraseAsync() => WpfAccessGuard.Create(string.Empty).EraseForLockoutAsync();
}
