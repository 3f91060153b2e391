using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MySqlConnector;

// The site as start.sh serves it, with the settings the tests need for the whole run: the webhook and the
// front end at this machine's listener, and the CDSL key per DP. Web.config is put back at the end.
public class SiteFixture : IDisposable
{
    public const string PageUrl = "http://127.0.0.1:8080/edisgatewayresponse.aspx";
    public const string ListenerUrl = "http://127.0.0.1:8099/";
    public const string CdslKey = "CDSLeDISDefaultKey0123456789abcd";
    public const string SiteKey = "WebAdminStoredValuesKey012345678";
    public static readonly string Run = DateTime.Now.ToString("HHmmssfff");

    private static readonly string strWebConfig = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/Web.config"));
    private readonly string strOriginalConfig = File.ReadAllText(strWebConfig);
    private readonly HttpListener objListener = new HttpListener();
    public readonly List<string> WebhookBodies = new List<string>();

    public SiteFixture()
    {
        objListener.Prefixes.Add(ListenerUrl);
        objListener.Start();
        new Thread(Listen) { IsBackground = true }.Start();
        File.WriteAllText(strWebConfig, strOriginalConfig
            .Replace("\"EDIS_POST_RESPONSE_URL\" value=\"\"", "\"EDIS_POST_RESPONSE_URL\" value=\"" + ListenerUrl + "webhook\"")
            .Replace("\"EDIS_REDIRECTION_URL\" value=\"\"", "\"EDIS_REDIRECTION_URL\" value=\"" + ListenerUrl + "frontend\"")
            .Replace("\"EDIS_DP_CHECK_MODE\" value=\"0\"", "\"EDIS_DP_CHECK_MODE\" value=\"1\""));
        // The site reloads by itself; it runs with these settings once a gateway error reaches the webhook.
        for (int i = 0; i < 60 && Bodies("PROBE").Length == 0; i++)
        {
            Page("GET", "expError", "probe", "status", "99", "requestReference", "PROBE00000" + Run);
            Thread.Sleep(500);
        }
    }

    private void Listen()
    {
        try
        {
            while (true)
            {
                HttpListenerContext objContext = objListener.GetContext();
                using (StreamReader objReader = new StreamReader(objContext.Request.InputStream))
                    lock (WebhookBodies)
                        WebhookBodies.Add(objReader.ReadToEnd());
                objContext.Response.Close();
            }
        }
        catch (Exception)
        {
            // The listener stopped.
        }
    }

    public string[] Bodies(string strText)
    {
        lock (WebhookBodies)
            return WebhookBodies.Where(strBody => strBody.Contains(strText)).ToArray();
    }

    public void Dispose()
    {
        File.WriteAllText(strWebConfig, strOriginalConfig);
        objListener.Stop();
    }

    // Sends the page a depository's request: GET with a query string, or POST with a form.
    public static string Page(string strMethod, params string[] strNameValues)
    {
        string strData = string.Join("&", Enumerable.Range(0, strNameValues.Length / 2)
            .Select(i => Uri.EscapeDataString(strNameValues[2 * i]) + "=" + Uri.EscapeDataString(strNameValues[2 * i + 1])));
        using (WebClient objClient = new WebClient())
        {
            objClient.Encoding = Encoding.UTF8;
            if (strMethod == "GET")
                return objClient.DownloadString(PageUrl + "?" + strData);
            objClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            return objClient.UploadString(PageUrl, strData);
        }
    }

    // Runs SQL on the WebAdmin database with the values as @p0, @p1, ... and returns the first value.
    public static object Sql(string strSql, params object[] values)
    {
        using (MySqlConnection objConnection = new MySqlConnection("Server=127.0.0.1;Database=WebAdmin;User ID=webadmin;Password=webadmin"))
        using (MySqlCommand objCommand = new MySqlCommand(strSql, objConnection))
        {
            for (int i = 0; i < values.Length; i++)
                objCommand.Parameters.AddWithValue("@p" + i, values[i]);
            objConnection.Open();
            return objCommand.ExecuteScalar();
        }
    }

    // Writes a request as the request side would: the request and, for CDSL, its ISINs with their quantities.
    public static void AddRequest(string strRefNo, string strUserId, string strProductCode, params object[] isinQty)
    {
        Sql("INSERT INTO tbl_EDISRequest (sEDISRefNo, sUserId, sGroupId, sProductCode) VALUES (@p0, @p1, 'G1', @p2)", strRefNo, strUserId, strProductCode);
        for (int i = 0; i < isinQty.Length; i += 2)
            Sql("INSERT INTO tbl_EDISRequestDetails (sEDISRefNo, sISIN, sISINName, nQty) VALUES (@p0, @p1, 'Scrip', @p2)", strRefNo, isinQty[i], isinQty[i + 1]);
    }

    public static object ApprovedQty(string strUserId, string strISIN)
    {
        return Sql("SELECT nApprovedQty FROM tbl_EDISApprovedQty WHERE sUserId = @p0 AND sISIN = @p1", strUserId, strISIN);
    }

    // Encrypts as a depository does: AES-CBC, PKCS7, the key's UTF-8 bytes, Base64 of the IV and then the cipher text.
    public static string Encrypt(string strText, string strKey)
    {
        using (Aes objAes = Aes.Create())
        {
            objAes.Key = Encoding.UTF8.GetBytes(strKey);
            byte[] bText = Encoding.UTF8.GetBytes(strText);
            using (ICryptoTransform objEncryptor = objAes.CreateEncryptor())
                return Convert.ToBase64String(objAes.IV.Concat(objEncryptor.TransformFinalBlock(bText, 0, bText.Length)).ToArray());
        }
    }
}
