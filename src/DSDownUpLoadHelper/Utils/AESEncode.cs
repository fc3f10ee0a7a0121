/*
 * Encrypts and decrypts strings with Rijndael in ECB mode and PKCS7 padding, using the UTF-8 bytes
 * of the key string directly as the key. Encrypt returns Base64 text that Decrypt accepts, so both
 * sides must use the same key string.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace DSDownUpLoadHelper.Utils
{
    [System.Runtime.InteropServices.ComVisible(false)]
    class AESEncode
    {
        //加密字符串
        public static string Encrypt(string toEncrypt, string key)
        {
            // The UTF-8 key must be 16, 24 or 32 bytes long, or setting rDel.Key throws a
            // CryptographicException.
            byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(toEncrypt);
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            // ECB uses no IV, so the same text and key always give the same output.
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = rDel.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            // For example, the 5-byte "hello" is padded to one 16-byte block, which Base64 turns
            // into 24 characters.
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        //解密
        public static string Decrypt(string toDecrypt, string key)
        {
            byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            // Input that is not valid Base64 throws a FormatException before any decryption.
            byte[] toDecryptArray = Convert.FromBase64String(toDecrypt);
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = rDel.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            return System.Text.Encoding.UTF8.GetString(resultArray);
        }
    }
}
