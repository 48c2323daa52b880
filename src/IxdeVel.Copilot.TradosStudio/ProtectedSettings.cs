/*
 * Encrypts string settings with Windows DPAPI for the current user and tags the result with a text
 * prefix, so stored values show whether they are encrypted and plain values pass through
 * unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class ProtectedSettings
    {
        private const string Prefix = "dpapi:v1:";
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TradosStudioAIhelper.ApiKey.v1");

        public static string Protect(string value)
        {
            // Blank or already prefixed values come back unchanged, with null becoming empty, so
            // calling Protect twice does not encrypt twice.
            if (string.IsNullOrWhiteSpace(value) || IsProtected(value))
                return value ?? string.Empty;

            try
            {
                var raw = Encoding.UTF8.GetBytes(value);
                var protectedBytes = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
                return Prefix + Convert.ToBase64String(protectedBytes);
            }
            catch
            {
                // On failure the plaintext is returned without the prefix.
                return value;
            }
        }

        public static string Unprotect(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !IsProtected(value))
                return value ?? string.Empty;

            try
            {
                var protectedBytes = Convert.FromBase64String(value.Substring(Prefix.Length));
                var raw = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch
            {
                // Bad Base64 or data that cannot be decrypted, for example when it was protected
                // under another user, yields an empty string.
                return string.Empty;
            }
        }

        public static bool IsProtected(string value)
        {
            // Ordinal, case-sensitive prefix match.
            return value != null && value.StartsWith(Prefix, StringComparison.Ordinal);
        }
    }
}
