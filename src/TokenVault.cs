using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace CyleNo.Tray;

/// <summary>
/// The device token is the one secret this app holds.
///
/// Windows wraps it with DPAPI: the key belongs to the person's logon and is
/// bound to this machine, so copying the file copies nothing usable.
///
/// On other systems there is no logon-bound key to use, so the token is stored
/// with a marker, encoded but not encrypted, and the file is made owner-only.
/// That is a weaker promise than the one Windows gets.
/// </summary>
public static class TokenVault
{
    /// <summary>
    /// The prefix records how the value was written, so a file written on one system is never read
    /// as the other form.
    /// </summary>
    private const string DpapiPrefix = "dpapi:";
    private const string PlainPrefix = "plain:";

    // Extra input to DPAPI; data protected with other entropy is refused.
    // It is not a secret.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("B2B CyleNo device token");

    /// <summary>
    /// Whether the stored token is bound to this user and machine rather than
    /// merely to this file.
    /// </summary>
    public static bool IsEncryptedAtRest => OperatingSystem.IsWindows();

    /// <summary>
    /// Reads what <see cref="Protect"/> wrote. Anything it cannot read as its
    /// own output comes back null, which reads as "no token" and so as
    /// "unpaired" — the honest answer when the file was copied from another
    /// machine or another person, where these bytes mean nothing here.
    /// </summary>
    public static string? Unprotect(string? stored)
    {
        // An empty stored value reads as no token, the same as null.
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            // A DPAPI value read off Windows gives null, not an exception, because there is no key
            // to open it with.
            if (stored.StartsWith(DpapiPrefix, StringComparison.Ordinal))
                return OperatingSystem.IsWindows()
                    ? UnprotectWithDpapi(stored[DpapiPrefix.Length..])
                    : null;

            // The plain form has no secrecy: anyone who can read the file can decode the token
            // with Base64 alone.
            if (stored.StartsWith(PlainPrefix, StringComparison.Ordinal))
                return Encoding.UTF8.GetString(Convert.FromBase64String(stored[PlainPrefix.Length..]));

            // No marker: read as DPAPI output on Windows, otherwise nothing.
            return OperatingSystem.IsWindows() ? UnprotectWithDpapi(stored) : null;
        }
        catch
        {
            // Bad Base64, a CryptographicException from a foreign user or machine, or invalid data
            // all reduce to null, which the app treats as unpaired.
            return null;
        }
    }

    public static string? Protect(string? plaintext)
    {
        // Null passes through as null, so clearing the token stores nothing rather than an encoded
        // empty string.
        if (plaintext is null) return null;
        return OperatingSystem.IsWindows()
            ? DpapiPrefix + ProtectWithDpapi(plaintext)
            : PlainPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(plaintext));
    }

    /// <summary>
    /// CurrentUser scope ties the ciphertext to this Windows logon; another account on the same
    /// machine cannot open it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string ProtectWithDpapi(string plaintext)
        => Convert.ToBase64String(
            ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plaintext),
                Entropy,
                DataProtectionScope.CurrentUser));

    [SupportedOSPlatform("windows")]
    private static string UnprotectWithDpapi(string stored)
        => Encoding.UTF8.GetString(
            ProtectedData.Unprotect(Convert.FromBase64String(stored),
                Entropy,
                DataProtectionScope.CurrentUser));

    /// <summary>
    /// On systems without DPAPI, lets only the owner read and write the file.
    /// </summary>
    public static void RestrictToOwner(string path)
    {
        // On Windows the DPAPI wrapping does this job, so the file mode is left alone.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // Mode 600: read and write for the owner, nothing for group or others.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception)
        {
            // A file that cannot be restricted is still a file that exists;
            // it does not stop the app working.
        }
    }
}
