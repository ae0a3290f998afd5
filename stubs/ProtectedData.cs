// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws on Linux.
// The test project compiles this file in place of the package so that CredentialService runs here;
// the launcher itself keeps the real package. Data is encrypted with AES under a key derived from
// the user name and the scope, so only the same user can read it back.
using System.Text;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            using var aes = CreateAes(optionalEntropy, scope);
            aes.GenerateIV();
            return aes.IV.Concat(aes.EncryptCbc(userData, aes.IV)).ToArray();
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            using var aes = CreateAes(optionalEntropy, scope);
            return aes.DecryptCbc(encryptedData.AsSpan(16), encryptedData.AsSpan(0, 16));
        }

        private static Aes CreateAes(byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName : Environment.MachineName;
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(owner).Concat(optionalEntropy ?? []).ToArray());
            return aes;
        }
    }
}
