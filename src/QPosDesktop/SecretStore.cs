/*
 * Encrypts strings with Windows DPAPI scoped to the current user and stores the ciphertext as
 * Base64 text. Empty input maps to an empty string in both directions.
 */
using System.Security.Cryptography;
using System.Text;

namespace QPosDesktop;

public static class SecretStore
{
    public static string Protect(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string? protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return "";
        }

        // Invalid Base64, or data that the current user cannot decrypt, yields an empty string
        // instead of an exception.
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return "";
        }
    }
}
