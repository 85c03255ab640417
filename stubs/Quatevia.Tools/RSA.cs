/*
 * Stand-in for the maker's Quatevia.Tools assembly, which no registry serves. This is NOT RSA:
 * NetworkConnection decrypts the first key with the same public key text that encrypted it, so
 * this class keeps a key text ("0x<hex modulus>|<exponent>") and runs AES keyed by that text.
 * Two ends holding the same text read each other.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Quatevia.Tools
{
    public class RSA
    {
        private readonly string publicKey;

        /// <summary>
        /// Makes a fresh key text from random bytes.
        /// </summary>
        public RSA()
        {
            byte[] modulus = new byte[128];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(modulus);
            publicKey = "0x" + BitConverter.ToString(modulus).Replace("-", "") + "|65537";
        }

        public RSA(string _publicKey)
        {
            publicKey = _publicKey;
        }

        public string PublicKey
        {
            get { return publicKey; }
        }

        public string Encrypt(string _text)
        {
            byte[] data = Encoding.UTF8.GetBytes(_text);
            return Convert.ToBase64String(Transform(true, data, 0, data.Length));
        }

        public string Decrypt(string _base64)
        {
            byte[] data = Convert.FromBase64String(_base64);
            return Encoding.UTF8.GetString(Transform(false, data, 0, data.Length));
        }

        /// <summary>
        /// Encrypts _count bytes of _source from _offset into _destination and returns the number
        /// of bytes written.
        /// </summary>
        public int Encrypt(byte[] _source, int _offset, int _count, byte[] _destination)
        {
            return CopyTo(Transform(true, _source, _offset, _count), _destination);
        }

        public int Decrypt(byte[] _source, int _offset, int _count, byte[] _destination)
        {
            return CopyTo(Transform(false, _source, _offset, _count), _destination);
        }

        private static int CopyTo(byte[] _result, byte[] _destination)
        {
            Buffer.BlockCopy(_result, 0, _destination, 0, _result.Length);
            return _result.Length;
        }

        private byte[] Transform(bool _encrypt, byte[] _data, int _offset, int _count)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(publicKey);
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            using (MD5 md5 = MD5.Create())
            {
                aes.Key = sha.ComputeHash(keyBytes);
                aes.IV = md5.ComputeHash(keyBytes);
                using (ICryptoTransform transform = _encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return transform.TransformFinalBlock(_data, _offset, _count);
            }
        }
    }
}
