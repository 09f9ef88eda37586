using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Windows.Foundation.Collections;

namespace MIRIVO.Cross.CommonLib
{
    /// <summary>
    /// Commands between the front end and the background: key and value each RSA-encrypted (OAEP)
    /// with a key in .NET's RSA XML form, and carried as Base64 in a ValueSet.
    /// </summary>
    public static class CryptographyHelper
    {
        private const string _keyEntry = "Key";
        private const string _valueEntry = "Value";

        public static ValueSet EncryptCommand(string key, string value, string publicKey)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKey);
                return new ValueSet()
                {
                    { _keyEntry, Encrypt(rsa, key) },
                    { _valueEntry, Encrypt(rsa, value) }
                };
            }
        }

        /// <summary>
        /// Throws when the message lacks an entry or can't be decrypted with the key.
        /// </summary>
        public static KeyValuePair<string, string> DecryptCommand(ValueSet message, string privateKey)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(privateKey);
                return new KeyValuePair<string, string>(Decrypt(rsa, message[_keyEntry]), Decrypt(rsa, message[_valueEntry]));
            }
        }

        private static string Encrypt(RSA rsa, string text)
        {
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.OaepSHA1));
        }

        private static string Decrypt(RSA rsa, object base64)
        {
            return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String((string)base64), RSAEncryptionPadding.OaepSHA1));
        }
    }
}
