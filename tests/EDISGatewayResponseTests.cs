/*
 * Drives the eDIS response page over HTTP the way each depository answers, then checks the
 * rendered page, the hidden response field, rows in the WebAdmin database and the bodies caught by
 * the fixture's listener. Most tests first write a request with SiteFixture.AddRequest, as the
 * request side would, then send an NSDL answer as a GET query or a CDSL answer as a POST form
 * carrying AES-encrypted JSON. Reference numbers and user ids end with SiteFixture.Run, so rows
 * left by earlier runs are unlikely to match. One SiteFixture, with its rewritten Web.config and
 * listener, is shared by every test in the class.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

public class EDISGatewayResponseTests : IClassFixture<SiteFixture>
{
    private readonly SiteFixture objSite;

    public EDISGatewayResponseTests(SiteFixture objSite)
    {
        this.objSite = objSite;
    }

    /// <summary>
    /// Matches the name="..." value="..." order the page renders; HtmlDecode turns &amp;quot; back
    /// into quotes so JSON text can be matched, and a missing field gives "" because a failed
    /// match's group is empty.
    /// </summary>
    private static string HiddenField(string strPage, string strName)
    {
        return WebUtility.HtmlDecode(Regex.Match(strPage, "name=\"" + strName + "\" value=\"([^\"]*)\"").Groups[1].Value);
    }

    /// <summary>
    /// Wraps the given fields as {"ordrRespDtls":{...}} in orderRespDtls and adds fixed DP, client,
    /// ISIN, time and checksum values.
    /// </summary>
    private static string NsdlAnswer(string strRefNo, string strOrderRespDtls)
    {
        return SiteFixture.Page("GET", "requestReference", strRefNo, "orderRespDtls", "{\"ordrRespDtls\":{" + strOrderRespDtls + "}}",
            "dpId", "IN300001", "clientId", "10000001", "isin", "INE002A01018", "reqTime", "20261213120000", "checksum", "ab12");
    }

    // A CDSL authorisation; each record is ISIN, Status ("0" = success), ErrorCode.
    private static string CdslAnswer(string strReqId, string strResStatus, string strResError, string strKey, params string[] records)
    {
        string strRecords = "";
        // Records are taken three at a time; an argument count that is not a multiple of three
        // throws IndexOutOfRangeException.
        for (int i = 0; i < records.Length; i += 3)
            strRecords += (i > 0 ? "," : "") + "{\"ISIN\":\"" + records[i] + "\",\"Status\":\"" + records[i + 1] + "\",\"ErrorCode\":\"" + records[i + 2] + "\"}";
        string strJson = "{\"TransResDtls\":{\"ReqId\":\"" + strReqId + "\",\"ResId\":\"RES" + strReqId + "\",\"ResStatus\":\"" + strResStatus
            + "\",\"ResError\":\"" + strResError + "\",\"Remarks\":\"CDSL remark\",\"RecordResDtls\":[" + strRecords + "]}}";
        // The JSON is encrypted with strKey as a depository does and posted under transDtls, with
        // the plain ReqId beside it.
        return SiteFixture.Page("POST", "ReqId", strReqId, "transDtls", SiteFixture.Encrypt(strJson, strKey));
    }

    [Fact]
    public void NsdlAuthorisation_IsStoredAndRaisesApprovedQuantity()
    {
        string strRefNo = "NSDLGW0001N1" + SiteFixture.Run, strUser = "UN1" + SiteFixture.Run;
        // No ISIN rows are written; the approved quantity checked below comes from the answer's
        // isin and blkQuantity of 15.
        SiteFixture.AddRequest(strRefNo, strUser, "WEB");

        string strPage = NsdlAnswer(strRefNo, "\"status\":\"00\",\"dpId\":\"IN300001\",\"clientId\":\"10000001\",\"isin\":\"INE002A01018\",\"blkQuantity\":\"15\",\"transactionRefNo\":\"TRN1" + SiteFixture.Run + "\"");

        Assert.Contains("Your eDIS Request for Quantity : 15 is <b><span class=\"green-text\"> Successful", strPage);
        Assert.Contains("eDIS Reference number: <b>TRN1" + SiteFixture.Run, strPage);
        Assert.Contains("\"Status\":\"Success\"", HiddenField(strPage, "hdfldresponse"));
        Assert.Contains("\"UserId\":\"" + strUser + "\"", HiddenField(strPage, "hdfldresponse"));
        Assert.Equal("Success", SiteFixture.Sql("SELECT sStatus FROM tbl_EDISResponse WHERE sEDISRefNo = @p0", strRefNo));
        Assert.Equal(15, SiteFixture.ApprovedQty(strUser, "INE002A01018"));
    }

    [Fact]
    public void NsdlFailure_ShowsTheErrorOrElseTheDescription()
    {
        string strRefNo = "NSDLGW0001F1" + SiteFixture.Run;
        SiteFixture.AddRequest(strRefNo, "UF1" + SiteFixture.Run, "WEB");

        // Status "01" with an error field shows the error text, and the status itself is stored as
        // the status code.
        string strPage = NsdlAnswer(strRefNo, "\"status\":\"01\",\"error\":\"Client rejected the request\",\"description\":\"Rejected\"");
        Assert.Contains("<b>" + strRefNo + "</b> is <b><span class=\"red-text\" > Failed </span></b><br> due to <b>Client rejected the request</b>", strPage);
        Assert.Equal("01", SiteFixture.Sql("SELECT sStatusCode FROM tbl_EDISResponse WHERE sEDISRefNo = @p0", strRefNo));

        // A second answer to the same reference, without an error field, shows the description
        // HTML-encoded, so < comes out as &lt;.
        strPage = NsdlAnswer(strRefNo, "\"status\":\"02\",\"description\":\"Free quantity < blocked quantity\"");
        Assert.Contains("due to <b>Free quantity &lt; blocked quantity</b>", strPage);
        // Neither failure writes an approved-quantity row.
        Assert.Null(SiteFixture.ApprovedQty("UF1" + SiteFixture.Run, "INE002A01018"));
    }

    [Fact]
    public void GatewayError_IsStoredAsFailure()
    {
        string strRefNo = "NSDLGW0001E1" + SiteFixture.Run;

        // A gateway error carries expError instead of orderRespDtls and needs no stored request;
        // it is still saved as a Failure with expError as the remark.
        string strPage = SiteFixture.Page("GET", "expError", "Session expired at gateway", "status", "99", "requestReference", strRefNo);

        Assert.Contains("internal Reference number : " + strRefNo + " is failed.<br> due to <b>Session expired at gateway</b>", strPage);
        Assert.Equal("Failure", SiteFixture.Sql("SELECT sStatus FROM tbl_EDISResponse WHERE sEDISRefNo = @p0 AND sRemark = 'Session expired at gateway'", strRefNo));
    }

    [Fact]
    public void CdslAuthorisation_ListsFailedIsinAndRaisesApprovedQuantityOfTheRest()
    {
        string strReqId = "120333A1" + SiteFixture.Run, strUser = "UC1" + SiteFixture.Run;
        // CDSL records carry no quantity, so the 10 and 5 here, and the name Scrip, come from the
        // request's ISIN rows.
        SiteFixture.AddRequest(strReqId, strUser, "WEB", "INE001A01036", 10, "INE040A01034", 5);

        // ResStatus "0" makes the answer successful as a whole although the second ISIN fails with
        // EDIS001.
        string strPage = CdslAnswer(strReqId, "0", "", SiteFixture.CdslKey, "INE001A01036", "0", "", "INE040A01034", "1", "EDIS001");

        Assert.Contains("Your eDIS Request is <b><span class=\"green-text\"> Successful </span> </b> with <br> Internal Reference number: <b>" + strReqId, strPage);
        Assert.Contains("However, few request are failed due to below reason:", strPage);
        Assert.Matches("<td>INE040A01034</td><td>Scrip</td><td>Insufficient free balance in the demat account</td>", strPage);
        Assert.DoesNotContain("<td>INE001A01036</td>", strPage);
        Assert.Equal("Failure", SiteFixture.Sql("SELECT sStatus FROM tbl_EDISRequestDetails WHERE sEDISRefNo = @p0 AND sISIN = 'INE040A01034'", strReqId));
        // Only the successful ISIN's 10 is added; the failed ISIN's 5 is not.
        Assert.Equal(10, SiteFixture.ApprovedQty(strUser, "INE001A01036"));
        Assert.Null(SiteFixture.ApprovedQty(strUser, "INE040A01034"));
    }

    [Fact]
    public void CdslFailure_ShowsTheDescriptionOfItsErrorCode()
    {
        string strReqId = "120333F1" + SiteFixture.Run, strUser = "UC2" + SiteFixture.Run;
        SiteFixture.AddRequest(strReqId, strUser, "WEB", "INE001A01036", 10);

        // A failed ResStatus shows the description mapped from ResError, not the code.
        string strPage = CdslAnswer(strReqId, "1", "EDIS002", SiteFixture.CdslKey, "INE001A01036", "1", "EDIS002");

        Assert.Contains("is <b><span class=\"red-text\" > Failed </span></b> <br> due to <b>Invalid TPIN or OTP</b>", strPage);
        // CDSL answers are stored with their ReqId as the broker order number.
        Assert.Equal("EDIS002", SiteFixture.Sql("SELECT sStatusCode FROM tbl_EDISResponse WHERE sBrokerOrdrNo = @p0", strReqId));
        Assert.Null(SiteFixture.ApprovedQty(strUser, "INE001A01036"));
    }

    [Fact]
    public void CdslKeyPerDp_DecryptsWithTheDpsStoredKey()
    {
        // The key is 11 + 9 + 12 = 32 UTF-8 bytes, an AES-256 key; it is stored encrypted with
        // SiteKey for DP 120999, which the ReqId begins with, and REPLACE lets reruns overwrite
        // the row.
        string strDpKey = "DP120999Key" + SiteFixture.Run + "0123456789ab", strReqId = "120999K1" + SiteFixture.Run;
        SiteFixture.Sql("REPLACE INTO tbl_EDISDetails (sDPId, sDepository, sEncryptionKey) VALUES ('120999', 'CDSL', @p0)", SiteFixture.Encrypt(strDpKey, SiteFixture.SiteKey));
        SiteFixture.AddRequest(strReqId, "UK1" + SiteFixture.Run, "WEB", "INE001A01036", 3);

        // With the fixture's EDIS_DP_CHECK_MODE of 1, an answer encrypted with the default CdslKey
        // gets the error page for this DP; only the DP's own key succeeds.
        Assert.Contains("Your eDIS request is failed due to some error", CdslAnswer(strReqId, "0", "", SiteFixture.CdslKey, "INE001A01036", "0", ""));
        Assert.Contains("Successful", CdslAnswer(strReqId, "0", "", strDpKey, "INE001A01036", "0", ""));
        // 3, not 6: the failed answer added nothing.
        Assert.Equal(3, SiteFixture.ApprovedQty("UK1" + SiteFixture.Run, "INE001A01036"));
    }

    [Fact]
    public void CdslRevocation_LowersWhatAnAuthorisationRaised()
    {
        string strReqId = "120333A2" + SiteFixture.Run, strRevocReqId = "120333R2" + SiteFixture.Run, strUser = "UR1" + SiteFixture.Run;
        SiteFixture.AddRequest(strReqId, strUser, "WEB", "INE001A01036", 10);
        // The revocation is a request of its own, whose ISIN row holds the 4 to take off.
        SiteFixture.AddRequest(strRevocReqId, strUser, "WEB", "INE001A01036", 4);
        CdslAnswer(strReqId, "0", "", SiteFixture.CdslKey, "INE001A01036", "0", "");
        string strJson = "{\"TransResDtls\":{\"RevocReqId\":\"" + strRevocReqId + "\",\"RevocResId\":\"RRES2\",\"RevocResStatus\":\"0\",\"ResError\":\"\",\"Remarks\":\"\","
            + "\"RecordResDtls\":[{\"ISIN\":\"INE001A01036\",\"RevocStatus\":\"0\",\"ErrorCode\":\"\"}]}}";

        // Revocations post under RevocReqId and TransResDtls, and each record's RevocStatus
        // decides its success.
        string strPage = SiteFixture.Page("POST", "RevocReqId", strRevocReqId, "TransResDtls", SiteFixture.Encrypt(strJson, SiteFixture.CdslKey));

        Assert.Contains("Your eDIS Cancellation Request is <b><span class=\"green-text\"> Successful </span> </b> with <br> Internal Reference number: <b>" + strRevocReqId, strPage);
        Assert.Equal("Success", SiteFixture.Sql("SELECT sStatus FROM tbl_EDISResponse WHERE sBrokerOrdrNo = @p0", strRevocReqId));
        // The 10 raised by the authorisation minus the 4 revoked gives 6.
        Assert.Equal(6, SiteFixture.ApprovedQty(strUser, "INE001A01036"));
    }

    [Fact]
    public void Webhook_ReceivesTheAnswer()
    {
        string strReqId = "120333W1" + SiteFixture.Run;
        SiteFixture.AddRequest(strReqId, "UW1" + SiteFixture.Run, "WEB", "INE001A01036", 2);

        CdslAnswer(strReqId, "0", "", SiteFixture.CdslKey, "INE001A01036", "0", "");

        // The fixture points EDIS_POST_RESPONSE_URL at its listener; exactly one body holding this
        // ReqId must arrive, a Response form field whose JSON starts with the depository and ends
        // with Mode Authenticate.
        string strBody = Assert.Single(objSite.Bodies(strReqId));
        Assert.StartsWith("Response={\"Depository\":\"CDSL\"", strBody);
        Assert.Contains("\"Status\":\"Success\"", strBody);
        Assert.Contains("\"UserId\":\"UW1" + SiteFixture.Run + "\"", strBody);
        Assert.EndsWith("\"Mode\":\"Authenticate\"}", strBody);
    }

    [Fact]
    public void HandOnToFrontEnd_PostsTheAnswerByItself()
    {
        string strRefNo = "NSDLGW0001H1" + SiteFixture.Run;
        // Product code MOBILE API, unlike WEB above, gets a hidden form that posts the answer to
        // EDIS_REDIRECTION_URL and submits itself.
        SiteFixture.AddRequest(strRefNo, "UH1" + SiteFixture.Run, "MOBILE API");

        string strPage = NsdlAnswer(strRefNo, "\"status\":\"00\",\"dpId\":\"IN300001\",\"clientId\":\"10000001\",\"isin\":\"INE002A01018\",\"blkQuantity\":\"5\",\"transactionRefNo\":\"TRN2\"");

        Assert.Contains("id=\"form1\" action=\"" + SiteFixture.ListenerUrl + "frontend\" style=\"display:none;\"", strPage);
        Assert.Contains("\"Status\":\"Success\"", HiddenField(strPage, "Response"));
        Assert.Contains("\"Mode\":\"Authenticate\"", HiddenField(strPage, "Response"));
        Assert.Contains("<div id=\"edisdata\"></div>", strPage);
        Assert.Contains("document.getElementById(\"form1\").submit();", strPage);
    }

    [Fact]
    public void UnreadableAnswer_AsksToContactTheAdministrator()
    {
        // An answer without transDtls, and one whose transDtls does not decrypt, both get the
        // generic error page.
        Assert.Contains("Your eDIS request is failed due to some error, Kindly contact the Administrator", SiteFixture.Page("POST", "ReqId", "120333U1"));
        Assert.Contains("Your eDIS request is failed due to some error, Kindly contact the Administrator", SiteFixture.Page("POST", "ReqId", "120333U2", "transDtls", "bm90IGVuY3J5cHRlZA=="));
        // Nothing is stored when the answer can't be read.
        Assert.Null(SiteFixture.Sql("SELECT nId FROM tbl_EDISResponse WHERE sBrokerOrdrNo = '120333U2'"));
    }
}
