/*
 * Returns the SHA-256 digest of a byte array as 64 lowercase hex characters.
 */
using System;
using System.Security.Cryptography;

namespace Brarivia.RendererBridge
{
    public static class BridgeHash
    {
        public static string Sha256(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            using (var hash = SHA256.Create())
            {
                var value = hash.ComputeHash(bytes);
                // BitConverter produces text like "AB-CD", which becomes "abcd" once the dashes
                // are removed and the text is lowercased.
                return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
