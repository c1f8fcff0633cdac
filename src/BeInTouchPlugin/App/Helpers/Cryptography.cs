using System;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.EvbeNor.App.Helpers
{
    /// <summary>
    /// Шифрование данных, передаваемых гостем.
    /// </summary>
    public static class Cryptography
    {
        /// <summary>
        /// Расшифровать строку AES-CBC (PKCS7).
        /// </summary>
        /// <param name="cipherText">Зашифрованный текст в Base64.</param>
        /// <param name="key">Ключ (UTF-8).</param>
        /// <param name="iv">Вектор инициализации (UTF-8).</param>
        public static string Decrypt(string cipherText, string key, string iv)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), Encoding.UTF8.GetBytes(iv)));
        }
    }
}
