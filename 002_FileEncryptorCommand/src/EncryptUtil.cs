/*
 * Turns a file into a hex text container and back. EncryptFile pads the file bytes with spaces to
 * a multiple of 16 and hands them, with the shared key and pin, to DataEncrypt. DataEncrypt
 * derives an AES key from a fresh random value, encrypts the data plus its SHA-256 hash, and
 * appends the wrapped random value, its wrapping key, a pin/key hash and a hash over everything.
 * DecryptFile and DataDecrypt read those fields back from the end in reverse order, checking each
 * hash. All hex comes from BitConverter in uppercase, and GetByteArray turns it back into bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FileEncryptor_Command
{
    class EncryptUtil
    {
        /// <summary>
        /// Encryption and decryption must use the same key and pin, because both feed the key
        /// derivation and the stored pin/key hash.
        /// </summary>
        public static byte[] fileDefaultKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        public static String fileDefaultPin = "YOUR_FILE_PIN";
        /// <summary>
        /// Every AES call in both directions uses this one IV, so changing it breaks reading of
        /// existing output.
        /// </summary>
        public static Byte[] AES_IV = Enumerable.Repeat((byte)0x00, 16).ToArray();
        
        public static void GeneateRandomNum(Byte[] random)
        {
            using RNGCryptoServiceProvider csp = new RNGCryptoServiceProvider();
            // GetNonZeroBytes gives each byte a value from 1 to 255.
            csp.GetNonZeroBytes(random);
        }

        /// <summary>
        /// Works byte by byte; the result takes hex1's length, so hex2 must be at least as long or
        /// indexing throws.
        /// </summary>
        public static byte[] XOR(byte[] hex1, byte[] hex2)
        {
            Byte[] hexXOR = new Byte[hex1.Length];
            for (int i = 0; i < hex1.Length; i++)
            {
                hexXOR[i] = (byte)(hex1[i] ^ hex2[i]);
            }
            return hexXOR;
        }

        public static byte[] ComputeSha256(byte[] rawBytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(rawBytes);
            }
        }

        /// <summary>
        /// Keeps only as many output bytes as input bytes, which holds the full ciphertext only
        /// when the input length is a multiple of 16. The callers pass padded file data plus a
        /// 32-byte hash, or a 16-byte random value.
        /// </summary>
        public static byte[] EncryptAES128_CBC(byte[] plainText, byte[] key)
        {
            using Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;
            aes.KeySize = 128;
            aes.BlockSize = 128;
            // Assigning Key after KeySize lets the key's own length decide the size; keys from
            // DataEncrypt are 32-byte SHA-256 digests.
            aes.Key = key;
            aes.IV = AES_IV;
            using ICryptoTransform encryptor = aes.CreateEncryptor();
            byte[] encrypted = encryptor.TransformFinalBlock(plainText, 0, plainText.Length);
            Byte[] cipherText = new byte[plainText.Length];
            Array.Copy(encrypted, 0, cipherText, 0, plainText.Length);
            return cipherText;
        }
        /// <summary>
        /// Zero padding strips nothing here, so the output has exactly the input's length.
        /// </summary>
        public static byte[] DecryptAES128_CBC(byte[] cipherText, byte[] key)
        {
            using Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;
            aes.KeySize = 128;
            aes.BlockSize = 128;
            aes.Key = key;
            aes.IV = AES_IV;
            using ICryptoTransform decryptor = aes.CreateDecryptor();
            byte[] descrypted = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
            Byte[] plainText = new byte[cipherText.Length];
            Array.Copy(descrypted, 0, plainText, 0, cipherText.Length);
            return plainText;
        }
        
        /// <summary>
        /// The output is the uppercase hex of [encrypted data+hash][wrapped random value, 32
        /// chars][wrapping key, 32 chars][SHA-256 of pin+key, 64 chars][SHA-256 of all before, 64
        /// chars]. DataDecrypt takes these fields off in that order from the end.
        /// </summary>
        private static String DataEncrypt(byte[] data, byte[] Key, String pin)
        {
            Byte[] randomKeyE = new Byte[16];
            GeneateRandomNum(randomKeyE);
            Byte[] pinbyte = Encoding.ASCII.GetBytes(pin);
            Byte[] encryptionKeyCombind = new Byte[randomKeyE.Length + pinbyte.Length + Key.Length];
            Array.Copy(randomKeyE, 0, encryptionKeyCombind, 0, randomKeyE.Length);
            Array.Copy(pinbyte, 0, encryptionKeyCombind, randomKeyE.Length, pinbyte.Length);
            Array.Copy(Key, 0, encryptionKeyCombind, randomKeyE.Length + pinbyte.Length, Key.Length);
            // The key is SHA-256 of random value, pin bytes and Key, so each call encrypts under a
            // new key.
            Byte[] encryptionKey = ComputeSha256(encryptionKeyCombind);
            string cipherbintConcPlainBinthash = BitConverter.ToString(data).Replace("-", "");
            // The data hex and its hash hex are joined and decoded back to bytes. For 32 data
            // bytes, that gives 64 bytes of input and 64 bytes of ciphertext.
            string encryptedCipherbintConcPlainBinthash = BitConverter.ToString(EncryptAES128_CBC(GetByteArray(cipherbintConcPlainBinthash + BitConverter.ToString(ComputeSha256(GetByteArray(cipherbintConcPlainBinthash))).Replace("-", "")), encryptionKey)).Replace("-", "");

            byte[] randKeyAuth = new byte[16];
            GeneateRandomNum(randKeyAuth);

            // The random value is needed to rebuild the key. It is stored encrypted under
            // randKeyAuth, which is written in clear right after it.
            String cipherEncKey1 = encryptedCipherbintConcPlainBinthash + BitConverter.ToString(EncryptAES128_CBC(randomKeyE, randKeyAuth)).Replace("-", "") + BitConverter.ToString(randKeyAuth).Replace("-", "");
            byte[] integrityHash = new Byte[pinbyte.Length + Key.Length];
            Array.Copy(pinbyte, 0, integrityHash, 0, pinbyte.Length);
            Array.Copy(Key, 0, integrityHash, pinbyte.Length, Key.Length);
            var individualHash = BitConverter.ToString(ComputeSha256(integrityHash)).Replace("-", "");
            var totalHashAppend = cipherEncKey1 + individualHash;
            // The final hash covers the bytes the hex decodes to, not the text itself. DataDecrypt
            // checks it the same way.
            return totalHashAppend + BitConverter.ToString(ComputeSha256(GetByteArray(totalHashAppend))).Replace("-", "");
        }

        /// <summary>
        /// Returns null if any of the three hashes fails to match. Text shorter than the fixed
        /// trailer makes Substring throw.
        /// </summary>
        public static byte[] DataDecrypt(String loadText, byte[] Key, String pin)
        {
            var loadEncryptedKeyHash = loadText.Substring(loadText.Length - 64);
            loadText = loadText.Remove(loadText.Length - 64);
            var total = BitConverter.ToString(ComputeSha256(GetByteArray(loadText))).Replace("-", "");
            // Comparison is case-sensitive and relies on the uppercase hex that DataEncrypt
            // writes.
            if (loadEncryptedKeyHash != total)
                return null;       
            byte[] pinbyte = Encoding.ASCII.GetBytes(pin);
            Byte[] integrityHash = new Byte[pinbyte.Length + Key.Length];
            Array.Copy(pinbyte, 0, integrityHash, 0, pinbyte.Length);
            Array.Copy(Key, 0, integrityHash, pinbyte.Length, Key.Length);
            var individualHashFromLoadData = loadText.Substring(loadText.Length - 64);
            loadText = loadText.Remove(loadText.Length - 64);
            var computedHash = BitConverter.ToString(ComputeSha256(integrityHash)).Replace("-", "");
            if (individualHashFromLoadData != computedHash)
                return null;
            // Within the last 64 characters, the first 32 hold the wrapped random value and the
            // last 32 hold its wrapping key.
            byte[] randomKeyE = GetByteArray(loadText.Substring(loadText.Length - 64,32));
            byte[] randKeyAuth = GetByteArray(loadText.Substring(loadText.Length - 32));
            randomKeyE = DecryptAES128_CBC(randomKeyE, randKeyAuth);

            loadText = loadText.Remove(loadText.Length - 64);
            byte[] encryptionKeyCombind = new Byte[randomKeyE.Length + pinbyte.Length + Key.Length];
            Array.Copy(randomKeyE, 0, encryptionKeyCombind, 0, randomKeyE.Length);
            Array.Copy(pinbyte, 0, encryptionKeyCombind, randomKeyE.Length, pinbyte.Length);
            Array.Copy(Key, 0, encryptionKeyCombind, randomKeyE.Length + pinbyte.Length, Key.Length);
            byte[] encryptionKeyD = ComputeSha256(encryptionKeyCombind);
            // The remaining text is the body ciphertext. Its last 32 bytes (64 hex chars) are the
            // hash of the data before them.
            string cipherbintConcPlainBinthashDec = BitConverter.ToString(DecryptAES128_CBC(GetByteArray(loadText), encryptionKeyD)).Replace("-", "");

            var originalHashHex = cipherbintConcPlainBinthashDec.Substring(cipherbintConcPlainBinthashDec.Length - 64);
            cipherbintConcPlainBinthashDec = cipherbintConcPlainBinthashDec.Remove(cipherbintConcPlainBinthashDec.Length - 64);
            var hash1Compute = BitConverter.ToString(ComputeSha256(GetByteArray(cipherbintConcPlainBinthashDec))).Replace("-", "");
            if (originalHashHex != hash1Compute)
                return null;
            return GetByteArray(cipherbintConcPlainBinthashDec);
        }

        public static void EncryptFile(String srcFilePath, String desFilePath)
        {
            FileStream fs = File.Open(srcFilePath, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            byte[] loadData = br.ReadBytes((int)fs.Length);
            br.Close();

            // For example, 20 bytes leaves 4 over 16, so 12 spaces are added, giving 32. The
            // spaces are encrypted with the data and come back out of DecryptFile.
            if (loadData.Length % 0x10 != 0)
            {
                var newData = Enumerable.Repeat((byte)0x20, 0x10 - (loadData.Length % 0x10)).ToArray();
                loadData = loadData.Concat(newData).ToArray();
            }

            StreamWriter sw = new StreamWriter(desFilePath);
            sw.Write(DataEncrypt(loadData, fileDefaultKey, fileDefaultPin));
            sw.Close();
        }
        public static void DecryptFile(String srcFilePath, String desFilePath)
        {
            FileStream fs = File.Open(srcFilePath, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            byte[] loadData = br.ReadBytes((int)fs.Length);
            String temp = Encoding.UTF8.GetString(loadData);
            br.Close();
            // Any hash mismatch becomes an InvalidDataException.
            byte[] lastData = EncryptUtil.DataDecrypt(temp, fileDefaultKey, fileDefaultPin);
            if (lastData == null)
                throw new InvalidDataException();

            BinaryWriter bw = new BinaryWriter(File.Open(desFilePath, FileMode.Create, FileAccess.ReadWrite));
            bw.Write(lastData);
            bw.Close();
        }
        
        /// <summary>
        /// Pairs of characters become one byte each, so "0AFF" gives {0x0A, 0xFF}. A lone last
        /// character becomes its own byte, and non-hex characters throw.
        /// </summary>
        public static byte[] GetByteArray(string hex)
        {
            return hex
                         .Select((c, index) => new { c, index })
                         .GroupBy(x => x.index / 2)
                         .Select(group => group.Select(elem => elem.c))
                         .Select(chars => Convert.ToByte(new string(chars.ToArray()), 16))
                         .ToArray();
        }
    }
}
