using System;
using System.IO;
using System.Security.Cryptography;

namespace Quavetia.Shared
{
    /// <summary>
    /// Stands for the maker's licence key, which this build does not hold: every licence file is
    /// refused. The usage report is encrypted with a key drawn at random in each process.
    /// </summary>
    public class Decryptor
    {
        private static SymmetricAlgorithm key;

        /// <summary>
        /// Decrypts a licence file and returns its contents along with its signature.
        /// </summary>
        public Stream Decrypt(FileStream file, ref byte[] signature)
        {
            throw new CryptographicException("The licence key is not available in this build, so the licence file " + file.Name + " cannot be decrypted.");
        }

        /// <summary>
        /// Gets the symmetric algorithm used to encrypt usage reports.
        /// </summary>
        public static SymmetricAlgorithm GetKey()
        {
            if (key == null)
                key = Aes.Create();
            return key;
        }
    }
}
