/*
 * Encrypts text with DES into an uppercase hex string and turns such a string back into text. Both
 * directions convert between text and bytes with Encoding.Default, so the two ends must share the
 * key and the system code page. The one-argument overloads use a fixed built-in key, which
 * SqlServerHelper uses to decrypt its connection string.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Web.Security;

namespace Common.SysEncrypt
{
    public class DESEncrypt
    {
        public static string Encrypt(string Text)
        {
            return Encrypt(Text, "YOUR_DES_KEY");
        }
        public static string Encrypt(string Text, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] inputByteArray = Encoding.Default.GetBytes(Text);
            // Key and IV are the same 8 bytes: the first eight characters of the uppercase MD5 hex
            // digest of sKey, taken as ASCII, which matches DES's 8-byte key length.
            des.Key = Encoding.ASCII.GetBytes(FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8));
            des.IV = Encoding.ASCII.GetBytes(FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8));
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            StringBuilder ret = new StringBuilder();
            foreach (byte b in ms.ToArray())
            {
                // Each cipher byte becomes two uppercase digits, so 0x0A gives "0A". Padding makes
                // the cipher a multiple of 8 bytes; for example, 5 input bytes print as 16
                // characters.
                ret.AppendFormat("{0:X2}", b);
            }            
            return ret.ToString();
        }

        public static string Decrypt(string Text)
        {
            return Decrypt(Text, "YOUR_DES_KEY");
        }
        public static string Decrypt(string Text, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            int len;
            // An odd length drops the last character, and a non-hex pair makes Convert.ToInt32
            // throw a FormatException.
            len = Text.Length / 2;
            byte[] inputByteArray = new byte[len];
            int x, i;
            for (x = 0; x < len; x++)
            {
                i = Convert.ToInt32(Text.Substring(x * 2, 2), 16);
                inputByteArray[x] = (byte)i;
            }
            des.Key = Encoding.ASCII.GetBytes(FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8));
            des.IV = Encoding.ASCII.GetBytes(FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8));
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock removes the padding. A wrong key or damaged text usually fails here
            // with a CryptographicException.
            cs.FlushFinalBlock();
            return Encoding.Default.GetString(ms.ToArray());
        }
    }
}
