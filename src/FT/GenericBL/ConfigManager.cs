/*
 * Reads eDIS settings from Web.config appSettings and encodes or decodes stored values with the
 * AES_ENCRDECR_KEY setting. Encoding writes Base64 of a fresh random IV followed by the AES-CBC
 * cipher text, the layout GenericMethods.AESDecryptData reads back, so a value encoded here
 * decodes there with the same key.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FT.GenericBL
{
    public static class ConfigManager
    {
        public static string EDIS_CDSL_ENCRDECR_KEY
        {
            get { return ConfigurationManager.AppSettings["EDIS_CDSL_ENCRDECR_KEY"]; }
        }

        public static string EDIS_DP_CHECK_MODE
        {
            get { return ConfigurationManager.AppSettings["EDIS_DP_CHECK_MODE"]; }
        }

        // Encodes ('E') or decodes ('D') a stored value with the site's own key, AES_ENCRDECR_KEY.
        public static string AESEncodeDecode(string strText, char cMode)
        {
            string strKey = ConfigurationManager.AppSettings["AES_ENCRDECR_KEY"];
            // Any mode other than 'D' encodes; a failed decode comes back as "" from
            // AESDecryptData, not as an exception.
            if (cMode == 'D')
                return GenericMethods.AESDecryptData(strText, strKey);

            using (Aes objAes = Aes.Create())
            {
                // The key's UTF-8 bytes must number 16, 24 or 32, or setting Key throws.
                objAes.Key = Encoding.UTF8.GetBytes(strKey);
                using (ICryptoTransform objEncryptor = objAes.CreateEncryptor())
                {
                    byte[] bText = Encoding.UTF8.GetBytes(strText);
                    return Convert.ToBase64String(objAes.IV.Concat(objEncryptor.TransformFinalBlock(bText, 0, bText.Length)).ToArray());
                }
            }
        }
    }
}
