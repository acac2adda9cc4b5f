using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace solriZo
{
    /// <summary>
    /// Encrypts the released firmware (.hex into .app) and decrypts it for the reflash, with AES.
    /// The key is made from the file's name without its folder and extension, so x.hex and x.app
    /// share it, and a file renamed after encryption no longer decrypts.
    /// </summary>
    class crypto
    {
        private static readonly byte[] salt = Encoding.ASCII.GetBytes("GARDETRA reflash");

        public string GenerateKey(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(name, salt, 1000))
            {
                // 32 bytes of key and 16 of initialisation vector.
                return Convert.ToBase64String(derive.GetBytes(48));
            }
        }

        public void EncryptFile(string inputPath, string outputPath, string key)
        {
            byte[] plain = File.ReadAllBytes(inputPath);
            using (Aes aes = NewAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                File.WriteAllBytes(outputPath, encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public StreamReader DecryptFile(string path, string key)
        {
            byte[] cipher = File.ReadAllBytes(path);
            using (Aes aes = NewAes(key))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                return new StreamReader(new MemoryStream(decryptor.TransformFinalBlock(cipher, 0, cipher.Length)), Encoding.ASCII);
            }
        }

        private static Aes NewAes(string key)
        {
            byte[] keyIv = Convert.FromBase64String(key);
            Aes aes = Aes.Create();
            aes.Key = SubArray(keyIv, 0, 32);
            aes.IV = SubArray(keyIv, 32, 16);
            return aes;
        }

        private static byte[] SubArray(byte[] source, int start, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(source, start, part, 0, length);
            return part;
        }
    }
}
