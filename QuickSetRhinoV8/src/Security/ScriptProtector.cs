/*
 * Stores Grasshopper definitions as AES-CBC encrypted .qsh files and decrypts them straight into
 * memory. A third step stamps a licence notice into a copy before exporting it. EncryptFile and
 * DecryptToMemory share one fixed Key and IV pair, so a file round-trips only through this class.
 * InjectWatermarkAndExport expects the plain bytes that DecryptToMemory returns. It parses them as
 * a GH archive, adds a locked panel naming the user, and writes a new archive to the export path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuickSet.Security
{
    public static class ScriptProtector
    {
        /// <summary>
        /// The Aes.Key setter accepts only 16, 24 or 32 bytes and the IV must be 16 bytes, or
        /// Encrypt and Decrypt throw.
        /// </summary>
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_AES_KEY____");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("REPLACE_16B_IV__");

        public static void EncryptFile(string sourceGhPath, string targetQshPath)
        {
            // The missing-file check runs before anything is read. An existing target file is
            // overwritten.
            if (!File.Exists(sourceGhPath)) throw new FileNotFoundException("Source .gh file not found.");
            byte[] plain = File.ReadAllBytes(sourceGhPath);
            byte[] encrypted = Encrypt(plain);
            File.WriteAllBytes(targetQshPath, encrypted);
        }

        public static byte[] DecryptToMemory(string sourceQshPath)
        {
            if (!File.Exists(sourceQshPath)) throw new FileNotFoundException("Protected .qsh file not found.");
            byte[] encrypted = File.ReadAllBytes(sourceQshPath);
            return Decrypt(encrypted);
        }

        /// <summary>
        /// Reads the archive chunk named "Definition" into a GH_Document, adds the panel, and
        /// writes the document back under the same chunk name. The new archive goes to exportPath.
        /// Each failing step throws before anything is written.
        /// </summary>
        public static void InjectWatermarkAndExport(byte[] decryptedGhBytes, string userId, string exportPath)
        {
            GH_IO.Serialization.GH_Archive archive = new GH_IO.Serialization.GH_Archive();
            if (!archive.Deserialize_Binary(decryptedGhBytes)) throw new Exception("Failed to read the decrypted Grasshopper archive in memory.");

            Grasshopper.Kernel.GH_Document document = new Grasshopper.Kernel.GH_Document();
            if (!archive.ExtractObject(document, "Definition")) throw new Exception("Failed to extract GH_Document from archive.");

            Grasshopper.Kernel.Special.GH_Panel panel = new Grasshopper.Kernel.Special.GH_Panel();
            panel.CreateAttributes();
            panel.UserText = $"LICENSED TO: {userId}\nDO NOT DISTRIBUTE.";
            // The pivot is moved far off to negative canvas coordinates, away from where the
            // definition's own components normally sit.
            panel.Attributes.Pivot = new System.Drawing.PointF(-5000, -5000);
            panel.Locked = true;

            document.AddObject(panel, false, int.MaxValue);

            GH_IO.Serialization.GH_Archive outArchive = new GH_IO.Serialization.GH_Archive();
            // If AppendObject fails, the method throws and no file is written.
            if (outArchive.AppendObject(document, "Definition"))
            {
                byte[] outBytes = outArchive.Serialize_Binary();
                File.WriteAllBytes(exportPath, outBytes);
            }
            else throw new Exception("Failed to serialize the watermarked document.");
        }

        /// <summary>
        /// With PKCS7 padding the output is always the next multiple of 16 above the input length.
        /// Example: 20 bytes becomes 32, and exactly 16 bytes also becomes 32 because a full
        /// padding block is added.
        /// </summary>
        private static byte[] Encrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                        // FlushFinalBlock writes the padded last block. ms.ToArray still works
                        // after disposing cs closes the MemoryStream.
                        cs.FlushFinalBlock();
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// The padding is stripped while reading. A wrong key or damaged data normally surfaces as
        /// a CryptographicException during CopyTo.
        /// </summary>
        private static byte[] Decrypt(byte[] encryptedData)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                using (var ms = new MemoryStream(encryptedData))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var outMs = new MemoryStream())
                {
                    cs.CopyTo(outMs);
                    return outMs.ToArray();
                }
            }
        }
    }
}
