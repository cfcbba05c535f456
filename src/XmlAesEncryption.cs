/*
 * Encrypts and decrypts key XML with AES, using a key and an initialization vector supplied
 * through the two setters. Both setters must run before either conversion; otherwise the
 * conversion throws InvalidOperationException. FileXmlRepository calls EncryptXml when it writes
 * key files and DecryptXml when it reads them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlAesEncryption
{
        private static Func<byte[]>? _keyFunc;
        private static Func<byte[]>? _vectorFunc;

        internal static void SetEncryptionKey(byte[] key)
        {
            // The lambda returns the array it was given, so later changes to that array's contents
            // change the key that is used.
            _keyFunc = () => key;
        }

        internal static void SetInitializationVector(byte[] vector)
        {
            _vectorFunc = () => vector;
        }

        public static byte[] EncryptXml(XElement element)
        {
            if (_keyFunc is null || _vectorFunc is null)
                throw new InvalidOperationException("Data protection key and vector are not registered.");

            using Aes aes = Aes.Create();
            using var encryptor = aes.CreateEncryptor(_keyFunc(), _vectorFunc());
            using var memory = new MemoryStream();
            using var encryption = new CryptoStream(memory, encryptor, CryptoStreamMode.Write);

            element.Save(encryption);
            // FlushFinalBlock writes the last padded block; without it, the output would lack its
            // final bytes.
            encryption.FlushFinalBlock();
            memory.Position = 0;

            return memory.ToArray();
        }

        public static XElement DecryptXml(byte[] array)
        {
            if (_keyFunc is null || _vectorFunc is null)
                throw new InvalidOperationException("Data protection key and vector are not registered.");

            using Aes aes = Aes.Create();
            using var decryptor = aes.CreateDecryptor(_keyFunc(), _vectorFunc());
            using var memory = new MemoryStream();
            using var decryption = new CryptoStream(memory, decryptor, CryptoStreamMode.Write);

            // The ciphertext is pushed through a write-mode stream into memory; a wrong key or
            // vector normally throws here or at FlushFinalBlock, and FileXmlRepository then
            // deletes that file.
            decryption.Write(array);
            decryption.FlushFinalBlock();
            // The stream is rewound so that Load reads the decrypted XML from its start.
            memory.Position = 0;

            return XElement.Load(memory);
        }
}
