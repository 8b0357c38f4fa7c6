/*
 * Writes and reads a password- or key-protected AES-CBC format. Both Encrypt overloads write the
 * same layout: the two VERSION bytes in clear, a 64-byte salt, a 16-byte IV, then the ciphertext
 * of a 128-byte header followed by either XML-serialized T or raw bytes. The Decrypt overloads
 * read that layout back in the same order and rebuild the key from the stored salt. They then
 * check the version and MAGIC before returning any payload. A stream can be read back only with
 * the same keyType, and for objects the same T and extra types, that wrote it.
 */
using Valvavan.SDK.Communication.Utils;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Valvavan.SDK.Communication.Security
{
    internal class AesCryptoHelper
    {
        /// <summary>
        /// VERSION is written twice: once in clear before the salt and once inside the encrypted
        /// header. Decrypt compares both copies against it.
        /// </summary>
        private static readonly byte[] VERSION = { 3, 0 };
        /// <summary>
        /// MAGIC sits at offset 2 of the encrypted header. It only comes out intact when the key is
        /// right, so a mismatch is reported as a corrupt file or wrong password.
        /// </summary>
        private static readonly byte[] MAGIC = { 0, 4, 0x56, 0x28 };

        const int SALT_LENGTH = 64;
        const int IV_LENGTH = 16;
        /// <summary>
        /// Only the first six header bytes (VERSION then MAGIC) are set and the rest stay zero. At
        /// eight AES blocks, the header ends on a block boundary.
        /// </summary>
        const int HEADER_LENGTH = 128;

        /// <summary>
        /// XmlSerializer(Type, Type[]) builds a new serializer assembly on every call, and such an
        /// assembly is never unloaded, so one serializer is kept for each T and set of extra types.
        /// </summary>
        static readonly ConcurrentDictionary<string, XmlSerializer> _serializers = new ConcurrentDictionary<string, XmlSerializer>();

        static XmlSerializer GetSerializer(Type type, Type[] extraTypes)
        {
            var key = string.Join(";", new[] { type }.Concat(extraTypes ?? Type.EmptyTypes).Select(t => t.AssemblyQualifiedName));
            return _serializers.GetOrAdd(key, _ => new XmlSerializer(type, extraTypes));
        }

        internal static void Encrypt<T>(Stream stream, T data, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            using (Aes aes = Aes.Create())
            {
                // The salt is created and written even in AesKey mode, where it goes unused, so
                // offsets are the same for both key types.
                var pswSalt = CryptoUtils.CreateRandomSalt(SALT_LENGTH);

                aes.Mode = CipherMode.CBC;

                switch (keyType)
                {
                    case CryptoKeyType.Password:
                        // With the default 100000 iterations and 32 output bytes, a password
                        // always yields an AES-256 key. In AesKey mode the caller's bytes must
                        // already be a valid AES key length, or setting Key throws.
                        aes.Key = CryptoUtils.GetPbkdf2Bytes(key, pswSalt);
                        break;
                    case CryptoKeyType.AesKey:
                        aes.Key = key;
                        break;
                }

                aes.IV = CryptoUtils.CreateRandomBuf(IV_LENGTH);

                // collectionMembersType is passed to XmlSerializer as extra types, and Decrypt<T>
                // needs the same set to read derived objects back.
                var xmlSerializer = GetSerializer(typeof(T), collectionMembersType);

                // The clear prefix is 2 + 64 + 16 = 82 bytes, written in the order Decrypt reads
                // it.
                stream.Write(VERSION, 0, VERSION.Length);
                stream.Write(pswSalt, 0, pswSalt.Length);
                stream.Write(aes.IV, 0, aes.IV.Length);

                // Disposing the CryptoStream writes the final padded block, so the output is
                // incomplete until this using ends. Example: 10 data bytes become 138 plaintext
                // bytes, padded to 144, giving 82 + 144 = 226 bytes in all.
                using (var cryptoStream = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] header = new byte[HEADER_LENGTH];
                    VERSION.CopyTo(header, 0);
                    MAGIC.CopyTo(header, VERSION.Length);

                    cryptoStream.Write(header, 0, header.Length);
                    xmlSerializer.Serialize(cryptoStream, data);
                }
            }
        }

        internal static void Encrypt(Stream stream, byte[] data, byte[] key, CryptoKeyType keyType)
        {
            using (Aes aes = Aes.Create())
            {
                var pswSalt = CryptoUtils.CreateRandomSalt(SALT_LENGTH);

                aes.Mode = CipherMode.CBC;

                switch (keyType)
                {
                    case CryptoKeyType.Password:
                        aes.Key = CryptoUtils.GetPbkdf2Bytes(key, pswSalt);
                        break;
                    case CryptoKeyType.AesKey:
                        aes.Key = key;
                        break;
                }

                aes.IV = CryptoUtils.CreateRandomBuf(IV_LENGTH);

                stream.Write(VERSION, 0, VERSION.Length);
                stream.Write(pswSalt, 0, pswSalt.Length);
                stream.Write(aes.IV, 0, aes.IV.Length);

                using (var cryptoStream = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] header = new byte[HEADER_LENGTH];
                    VERSION.CopyTo(header, 0);
                    MAGIC.CopyTo(header, VERSION.Length);

                    byte[] headerAndData = new byte[header.Length + data.Length];
                    header.CopyTo(headerAndData, 0);
                    data.CopyTo(headerAndData, header.Length);

                    cryptoStream.Write(headerAndData, 0, headerAndData.Length);
                }
            }
        }

        internal static T Decrypt<T>(Stream stream, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            // T must be constructible without arguments, because an instance is made before
            // anything is read. On success it is replaced by the deserialized object.
            T data = (T)Activator.CreateInstance(typeof(T));

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;

                var xmlSerializer = GetSerializer(typeof(T), collectionMembersType);

                byte[] verBytes = new byte[VERSION.Length];
                // This clear-prefix check is outside the try, so a mismatch surfaces as
                // NotSupportedException, not as the corrupt-or-password error.
                stream.ReadAllBytes(verBytes, 0, verBytes.Length);
                if (!verBytes.SequenceEqual(VERSION))
                    throw new NotSupportedException();

                byte[] pswSalt = new byte[SALT_LENGTH];
                stream.ReadAllBytes(pswSalt, 0, pswSalt.Length);

                switch (keyType)
                {
                    case CryptoKeyType.Password:
                        aes.Key = CryptoUtils.GetPbkdf2Bytes(key, pswSalt);
                        break;
                    case CryptoKeyType.AesKey:
                        aes.Key = key;
                        break;
                }

                var iv = new byte[IV_LENGTH];
                stream.ReadAllBytes(iv, 0, iv.Length);
                aes.IV = iv;

                try
                {
                    using (var cryptoStream = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        byte[] header = new byte[HEADER_LENGTH];
                        // ReadAllBytes loops because one CryptoStream.Read can return fewer bytes
                        // than asked. Its result is ignored, so if the stream ends early the
                        // unread part of header stays zero and the MAGIC check fails.
                        cryptoStream.ReadAllBytes(header, 0, header.Length);

                        // check magic bytes
                        byte[] magic = new byte[MAGIC.Length];
                        Array.Copy(header, VERSION.Length, magic, 0, MAGIC.Length);
                        // With a wrong key the first blocks decrypt to unrelated bytes, so this
                        // check usually fails before the padding at the end is reached.
                        if (!magic.SequenceEqual(MAGIC))
                            throw new ValvavanException(ValvavanErrorCode.FileCorruptOrPasswordIncorrect);

                        // check version
                        byte[] ver = new byte[VERSION.Length];
                        Array.Copy(header, ver, ver.Length);
                        if (!ver.SequenceEqual(VERSION))
                            throw new NotSupportedException();

                        data = (T)xmlSerializer.Deserialize(cryptoStream);
                    }
                }
                catch (CryptographicException) // assume password/key was incorrect so padding didn't match
                {
                    // A CryptographicException, typically bad padding in the last block, gets the
                    // same error code as a MAGIC mismatch.
                    throw new ValvavanException(ValvavanErrorCode.FileCorruptOrPasswordIncorrect);
                }
            }

            return data;
        }

        internal static byte[] Decrypt(Stream stream, byte[] key, CryptoKeyType keyType)
        {
            byte[] data;

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;

                byte[] verBytes = new byte[VERSION.Length];
                stream.ReadAllBytes(verBytes, 0, verBytes.Length);
                if (!verBytes.SequenceEqual(VERSION))
                    throw new NotSupportedException();

                byte[] pswSalt = new byte[SALT_LENGTH];
                stream.ReadAllBytes(pswSalt, 0, pswSalt.Length);

                switch (keyType)
                {
                    case CryptoKeyType.Password:
                        aes.Key = CryptoUtils.GetPbkdf2Bytes(key, pswSalt);
                        break;
                    case CryptoKeyType.AesKey:
                        aes.Key = key;
                        break;
                }

                var iv = new byte[IV_LENGTH];
                stream.ReadAllBytes(iv, 0, iv.Length);
                aes.IV = iv;

                try
                {
                    using (var cryptoStream = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        byte[] header = new byte[HEADER_LENGTH];
                        cryptoStream.ReadAllBytes(header, 0, header.Length);

                        // check magic bytes
                        byte[] magic = new byte[MAGIC.Length];
                        Array.Copy(header, VERSION.Length, magic, 0, MAGIC.Length);
                        if (!magic.SequenceEqual(MAGIC))
                            throw new ValvavanException(ValvavanErrorCode.FileCorruptOrPasswordIncorrect);

                        // check version
                        byte[] ver = new byte[VERSION.Length];
                        Array.Copy(header, ver, ver.Length);
                        if (!ver.SequenceEqual(VERSION))
                            throw new NotSupportedException();

                        using (var memoryStream = new MemoryStream())
                        {
                            // Everything after the 128-byte header, with padding removed, becomes
                            // the result. An empty payload gives an empty array.
                            cryptoStream.CopyTo(memoryStream);
                            data = memoryStream.ToArray();
                        }
                    }
                }
                catch (CryptographicException) // assume password/key was incorrect so padding didn't match
                {
                    throw new ValvavanException(ValvavanErrorCode.FileCorruptOrPasswordIncorrect);
                }
            }

            return data;
        }

    }
}
