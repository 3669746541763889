using System;
using System.Security.Cryptography;

namespace FenreNix.Utilities
{
    public static class HashingUtility
    {
        /// <summary>
        /// SHA-256 of the bytes as 64 hex characters.
        /// </summary>
        public static string HashSHA256(byte[] bytes)
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
    }
}
