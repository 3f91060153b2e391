using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Newtonsoft.Json.Linq;

namespace FT.GenericBL
{
    public static class GenericMethods
    {
        // Decrypts a depository's AES (CBC, PKCS7) Base64 text that holds the 16-byte IV and then the cipher text; "" when it does not decrypt.
        public static string AESDecryptData(string strData, string strKey)
        {
            try
            {
                byte[] bData = Convert.FromBase64String(strData);
                using (Aes objAes = Aes.Create())
                {
                    objAes.Key = Encoding.UTF8.GetBytes(strKey);
                    byte[] bIV = new byte[16];
                    Array.Copy(bData, bIV, 16);
                    objAes.IV = bIV;
                    using (ICryptoTransform objDecryptor = objAes.CreateDecryptor())
                        return Encoding.UTF8.GetString(objDecryptor.TransformFinalBlock(bData, 16, bData.Length - 16));
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("GenericMethods", "AESDecryptData", ex.Message);
                return "";
            }
        }

        // CDSL authorisation records: ISIN, Status ("0" = success), ErrorCode.
        public static string CreateEDISRespDetailsXML(JArray jaRecordResDtls)
        {
            return CreateDetailsXML(jaRecordResDtls, "Status");
        }

        // CDSL revocation records: ISIN, RevocStatus ("0" = success), ErrorCode.
        public static string CreateEDISRevokeRespDetailsXML(JArray jaRecordResDtls)
        {
            return CreateDetailsXML(jaRecordResDtls, "RevocStatus");
        }

        private static string CreateDetailsXML(JArray jaRecordResDtls, string strStatusField)
        {
            XElement xeRecords = new XElement("Records");
            foreach (JToken jtRecord in jaRecordResDtls)
            {
                xeRecords.Add(new XElement("Record",
                    new XElement("ISIN", Convert.ToString(jtRecord["ISIN"])),
                    new XElement("Status", Convert.ToString(jtRecord[strStatusField]) == "0" ? "Success" : "Failure"),
                    new XElement("StatusCode", Convert.ToString(jtRecord["ErrorCode"]))));
            }
            return xeRecords.ToString(SaveOptions.DisableFormatting);
        }

        // EDIS details (sDPId, sDepository, sEncryptionKey) of one DP, or of all when strDPId is empty.
        public static DataSet GetEDISDetails(string strDPId)
        {
            return DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING).ExecuteDataSet("stp_WAGetEDISDetails", strDPId);
        }

        // Raises (or, on revocation, lowers) the user's approved quantity by the Qty of each successful ISIN.
        public static void UpdateEDISApprovedQuantity(DataTable dtScrips, DataTable dtRequest, bool bRevoke = false)
        {
            Database dbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING);
            string strUserId = Convert.ToString(dtRequest.Rows[0]["UserId"]);
            foreach (DataRow drScrip in dtScrips.Rows)
            {
                if (Convert.ToString(drScrip["Status"]).ToUpper() == "Success".ToUpper())
                {
                    int iQty = Convert.ToInt32(drScrip["Qty"]);
                    dbWebAdmin.ExecuteDataSet("stp_WAUpdateEDISApprovedQty", strUserId, Convert.ToString(drScrip["ISIN"]), bRevoke ? -iQty : iQty);
                }
            }
        }
    }
}
