/*
 * Static helpers with no shared state turn UTF-8 text into SHA-512 digests, HMAC-SHA512 and
 * HMAC-SHA256 codes, RSA SHA-256 signatures and plain Base64.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace IMSExtentionLibrary
{
    /// <summary>
    /// Hashes and signatures over UTF-8 texts and keys; hex comes out in lower case.
    /// </summary>
    public static class ImsCryptoService
    {
        /// <summary>
        /// Two hex digits per byte, so SHA-512 and HMAC-SHA512 give 128 characters and HMAC-SHA256
        /// gives 64.
        /// </summary>
        static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        public static string SHA512(string text)
        {
            using (var sha = System.Security.Cryptography.SHA512.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        public static string HMAC_SHA512(string text, string key)
        {
            using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(key)))
                return Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The same code as HMAC_SHA512 for the same text and key, but in Base64: its 64 bytes
        /// become 88 characters.
        /// </summary>
        public static string HMAC_SHA512_Base64(string text, string key)
        {
            using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(key)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        public static string HMAC_SHA256(string text, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                return Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Base64 of the RSA PKCS#1 v1.5 SHA-256 signature made with the private key of the PFX file.
        /// </summary>
        public static string SHA256WithRSA(string data, string pfxPath, string password)
        {
            // The password must open the PFX, or the certificate constructor throws before
            // anything is signed.
            using (var cert = new X509Certificate2(pfxPath, password, X509KeyStorageFlags.Exportable))
            using (var rsa = cert.GetRSAPrivateKey())
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// Encoding only: the text's UTF-8 bytes in Base64, with no key or hash.
        /// </summary>
        public static string Base64String(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
