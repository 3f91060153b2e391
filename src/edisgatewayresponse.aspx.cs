/*
 * Handles the browser callback from a depository eDIS gateway after an authorisation or
 * cancellation, and turns it into a stored record, an on-page result and an optional notification
 * to another system. The depository is worked out from which keys arrive in the form or query
 * string. CDSL data is AES-decrypted with a configured or per-DP key, and NSDL data is read as
 * plain JSON. The outcome is written through stp_WAInsertAndUpdateEDISResp, approved quantities
 * are updated, failed ISINs are bound to grdResp, and a pending entry in a cache-held dictionary
 * is consumed. The final EDISReqResp JSON goes into hdfldresponse, which must be filled before
 * PostEdisResponseOnWebhook runs, because that method posts the payload to a configured URL and/or
 * retargets the page form.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Configuration;
using System.Text;
using FT.GenericBL;
using FT.Constant;

public partial class EDISGatewayResponse : FT.BasePageUI
{
    /// <summary>
    /// Result message as an HTML fragment; the failure paths append a "due to" reason to it after
    /// the database write, so it is only final once processing ends.
    /// </summary>
    public string strMessage = string.Empty;
    /// <summary>
    /// Set to a heading only when at least one failed record was bound to grdResp; it stays empty
    /// otherwise.
    /// </summary>
    public string strDesc = string.Empty;
    /// <summary>
    /// Holds whichever configured URL PostEdisResponseOnWebhook used last; when both the post and
    /// the redirection run, the redirection URL is what remains.
    /// </summary>
    public string strPath = string.Empty;
    /// <summary>
    /// Becomes "true" only when PostEdisResponseOnWebhook has retargeted form1 to the redirection
    /// URL.
    /// </summary>
    public string strDirectURLparams = "";
    /// <summary>
    /// Copy of the hidden response JSON, taken only when the redirection form is prepared.
    /// </summary>
    public string sOdinFEResp = string.Empty;

    /// <summary>
    /// Payload handed to the stored procedure: the decrypted JSON for CDSL, or the serialized
    /// EDISReqResp for NSDL once its reference has been split. It stays empty on paths that set
    /// neither.
    /// </summary>
    string transdata = string.Empty;
    /// <summary>
    /// Created with each page instance from the configured WebAdmin connection string; every
    /// response write goes through stp_WAInsertAndUpdateEDISResp on it.
    /// </summary>
    Database dbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING);
    /// <summary>
    /// Full NSDL requestReference, kept before its first ten characters are dropped from RefNum. It
    /// keys the pending-response cache and is the RefNo sent for the single-row quantity update.
    /// The revoke path never sets it, so there it is passed to the procedure empty.
    /// </summary>
    string strEDISRefNo = string.Empty;
    /// <summary>
    /// XML built from CDSL RecordResDtls. It stays null when the response has no per-record
    /// details, and that also skips the per-ISIN failure grid.
    /// </summary>
    private string strxmldata;

    /// <summary>
    /// Status-code to description map read from the application cache when the page object is
    /// constructed. If the cache entry is absent the field is null, and the first lookup throws
    /// into the surrounding catch.
    /// </summary>
    private Dictionary<string, string> dcErrorCodes = (Dictionary<string, string>)HttpContext.Current.Cache["EDISErrorCodes"];
    /// <summary>
    /// Pending entries keyed by the full NSDL reference or the CDSL request id. The dictionary is
    /// shared by all requests through the cache, so every read-and-remove is done under a lock on
    /// the dictionary itself.
    /// </summary>
    private Dictionary<string, EDISAPIResposne> dceDISAPIResponse = (Dictionary<string, EDISAPIResposne>)HttpContext.Current.Cache["EDISAPIResp"];


    /// <summary>
    /// Processes the callback only on the first request, not on postbacks. Any exception, whether
    /// from parsing, the cache or the database, replaces the result with a generic failure JSON,
    /// and no webhook is sent.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // Cleared first so that the early-return failure paths, which never reach the final
            // serialization, leave the field empty.
            hdfldresponse.Value = string.Empty;
            ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS Response ", " Start ");
            if (!IsPostBack)
            {
                // Logged before branching; CDSL form posts usually leave this empty, while NSDL
                // callbacks carry their data here.
                string strQueryString = Convert.ToString(Request.QueryString);
                ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS Response data= ", strQueryString);
                NameValueCollection nvcResp = new NameValueCollection();
                EDISReqResp objErs = new EDISReqResp();
                // A form post with transDtls is CDSL. Otherwise a non-empty query string replaces
                // the source and marks NSDL; from a form post this needs orderRespDtls. A form
                // post matching neither leaves Depository unset and the form as the source. That
                // ends in the generic failure below unless TransResDtls or expError is present.
                if (Request.Form != null && Request.Form.Keys.Count > 0)
                {
                    nvcResp = Request.Form;
                    if (nvcResp.AllKeys.Contains("transDtls"))//For CDSL depository
                        objErs.Depository = Constants.C_S_CDSL;
                    else if (Request.QueryString.Keys.Count > 0)//For NSDL Depository
                    {
                        // The query string replaces the form data here even when it lacks
                        // orderRespDtls; in that case Depository stays unset.
                        nvcResp = Request.QueryString;
                        if (nvcResp.AllKeys.Contains("orderRespDtls"))
                            objErs.Depository = Constants.C_S_NSDL;
                    }
                }
                else if (Request.QueryString.Keys.Count > 0)//For NSDL Depository
                {
                    objErs.Depository = Constants.C_S_NSDL;
                    nvcResp = Request.QueryString;
                }

                // TransResDtls marks a CDSL cancellation callback. ProcessRevokeResponse handles
                // it entirely with its own EDISReqResp, so objErs and the depository detected
                // above are not used.
                if (nvcResp.AllKeys.Contains("TransResDtls"))
                {
                    ProcessRevokeResponse(nvcResp);
                }
                else
                {
                    // Gateway-side error: the status and error text are recorded as given with a
                    // failure status. Processing then continues to the database write and webhook
                    // for whatever depository was detected, even an unset one.
                    if (nvcResp.AllKeys.Contains("expError")) //exp error
                    {
                        objErs.Status = "Failure";
                        objErs.StatusCode = Convert.ToString(nvcResp["status"]);
                        objErs.Remark = Convert.ToString(nvcResp["expError"]);
                        // requestReference serves as both reference and broker order number for
                        // either depository; for NSDL it is split further below.
                        if (nvcResp.AllKeys.Contains("requestReference"))
                        {
                            objErs.RefNum = Convert.ToString(nvcResp["requestReference"]);
                            objErs.BrokerOrdrNo = Convert.ToString(nvcResp["requestReference"]);//NSDL and CDSL both
                        }
                        objErs.Status = "Failure";
                        strMessage = "Your eDIS Request with internal Reference number : " + HttpUtility.HtmlEncode(objErs.RefNum) + " is failed.";
                    }
                    else if (objErs.Depository == Constants.C_S_CDSL)
                    {
                        objErs.RefNum = nvcResp["ReqId"];
                        objErs.BrokerOrdrNo = nvcResp["ReqId"];
                        ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS CDSL Encrypted Transaction Response Data: ", nvcResp["transDtls"]);

                        // Configured default key; a per-DP key replaces it only in DP check mode.
                        string strEncyptionKey = FT.GenericBL.ConfigManager.EDIS_CDSL_ENCRDECR_KEY;
                        try
                        {
                            string sDPId = string.Empty;
                            // In check mode the first six characters of ReqId are the DP id,
                            // matched against CDSL rows of the EDIS details table with quotes
                            // doubled for the DataTable filter, and the stored key is decoded with
                            // mode 'D'. A ReqId shorter than six characters, or no matching row,
                            // throws, and the catch keeps the default key.
                            if (FT.GenericBL.ConfigManager.EDIS_DP_CHECK_MODE == "1")
                            {
                                sDPId = objErs.RefNum.Substring(0, 6);
                                DataSet dsEDIS = GenericMethods.GetEDISDetails(string.Empty);
                                if (dsEDIS != null && dsEDIS.Tables.Count > 0 && dsEDIS.Tables[0].Rows.Count > 0)
                                {
                                    DataTable dtEDIS = dsEDIS.Tables[0];
                                    string strFilter = "sDPId = '" + sDPId.Replace("'", "''") + "' and sDepository = '" + Constants.C_S_CDSL + "'";
                                    DataRow[] dRows = dtEDIS.Select(strFilter);
                                    if (dtEDIS.Columns.Contains("sEncryptionKey"))
                                        strEncyptionKey = FT.GenericBL.ConfigManager.AESEncodeDecode(Convert.ToString(dRows[0]["sEncryptionKey"]), 'D');
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS Response Exception while trying to fetch CDSL Encryption key for ReqId: " + objErs.RefNum + ", continue with default encryption key: ", ex.Message);
                        }

                        // An empty decryption result is treated below as a broken structure or
                        // wrong key.
                        transdata = GenericMethods.AESDecryptData(nvcResp["transDtls"], strEncyptionKey);// Encryption key as required by the dpId in the request message

                        if (transdata != "")
                        {
                            ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS CDSL Transaction Response Data: ", transdata);
                            dynamic objResp = JsonConvert.DeserializeObject(transdata);
                            // RefNum becomes "0" once it has served the key lookup; the ReqId
                            // stays in BrokerOrdrNo, which later keys the pending-response cache.
                            objErs.RefNum = "0";
                            objErs.TransRefNum = objResp.TransResDtls.ResId;
                            objErs.Status = objResp.TransResDtls.ResStatus;
                            objErs.StatusCode = objResp.TransResDtls.ResError;

                            // Per-record results, when present, become XML for the stored
                            // procedure and enable the failure grid further down.
                            if (objResp.TransResDtls.RecordResDtls != null)
                            {
                                JArray jaRecordResDtls = JArray.Parse(objResp.TransResDtls.RecordResDtls.ToString());
                                strxmldata = GenericMethods.CreateEDISRespDetailsXML(jaRecordResDtls);
                            }

                            // ResStatus "0" is the only success value; anything else, null
                            // included, maps to Failure. For example, ResStatus "1" with a
                            // non-empty ResError gives Failure, and the message later gets that
                            // code's cached description appended.
                            objErs.Status = objErs.Status == "0" ? "Success" : "Failure";
                            objErs.Remark = objResp.TransResDtls.Remarks;
                            if (objErs.Status.ToUpper() == "Success".ToUpper())
                                strMessage = "Your eDIS Request is <b><span class=\"green-text\"> Successful </span> </b> with <br> Internal Reference number: <b>" + objResp.TransResDtls.ReqId + "</b> and <br> eDIS Reference number: <b>" + objErs.TransRefNum + "</b>.";
                            else
                                strMessage = "Your eDIS Request with <br> Internal Reference number: <b>" + objResp.TransResDtls.ReqId + "</b> is <b><span class=\"red-text\" > Failed </span></b> ";

                        }
                        else
                        {
                            // The return skips the database write, the hidden-field JSON and the
                            // webhook.
                            objErs.Status = "Failure";
                            strMessage = objErs.Remark = "Your eDIS request is failed due to some error, Kindly contact the Administrator";
                            ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS Response Exceeption: ", "Response Structure is not proper or invalid decryption Key for CDSL depository.");
                            return;
                        }
                    }
                    else if (objErs.Depository == Constants.C_S_NSDL)
                    {
                        string strStatus = string.Empty;
                        // Status is read from the wrapped ordrRespDtls object when present, else
                        // from the bare JSON; "00" is the only success value.
                        if (nvcResp.AllKeys.Contains("orderRespDtls"))
                        {
                            dynamic recordResDtls = JsonConvert.DeserializeObject(nvcResp["orderRespDtls"]);
                            if (recordResDtls.ordrRespDtls != null)
                                recordResDtls = recordResDtls.ordrRespDtls;
                            strStatus = Convert.ToString(recordResDtls.status) == "00" ? "success" : "failure";
                        }
                        // Parsing and validating the success response.
                        if (nvcResp.AllKeys.Length >= 7 && strStatus.ToUpper() == "Success".ToUpper())
                        {
                            // This branch reads ordrRespDtls without the bare-JSON fallback, so
                            // success fields come only from the wrapped form.
                            dynamic recordResDtls = JsonConvert.DeserializeObject(nvcResp["orderRespDtls"]);
                            var objOrdrRespDtls = recordResDtls.ordrRespDtls;
                            // Adds the raw orderRespDtls text as a property of the parsed object
                            // only; objErs does not read it.
                            objOrdrRespDtls.ReqefNo = nvcResp["orderRespDtls"];
                            objErs.RefNum = Convert.ToString(nvcResp["requestReference"]);
                            objErs.dpId = objOrdrRespDtls.dpId;
                            objErs.clientId = objOrdrRespDtls.clientId;
                            objErs.isin = objOrdrRespDtls.isin;
                            objErs.BlkQty = objOrdrRespDtls.blkQuantity;
                            objErs.TransRefNum = objOrdrRespDtls.transactionRefNo;
                            objErs.Status = "Success";
                            strMessage = "Your eDIS Request for Quantity : " + HttpUtility.HtmlEncode(objErs.BlkQty) + " is <b><span class=\"green-text\"> Successful </span> </b> with Internal Reference number: <b>" + HttpUtility.HtmlEncode(objErs.RefNum) + "</b> and  <br> eDIS Reference number: <b>" + HttpUtility.HtmlEncode(objErs.TransRefNum) + "</b>.";
                        }
                        else
                        {
                            // Failure details come from the wrapped object when present, else from
                            // the bare JSON. The remark uses error, and falls back to description
                            // when error is null.
                            dynamic recordResDtls = JsonConvert.DeserializeObject(nvcResp["orderRespDtls"]);
                            if (recordResDtls.ordrRespDtls != null)
                                recordResDtls = recordResDtls.ordrRespDtls;

                            objErs.RefNum = Convert.ToString(nvcResp["requestReference"]);
                            objErs.StatusCode = recordResDtls.status;
                            objErs.Remark = recordResDtls.error == null ? recordResDtls.description : recordResDtls.error;

                            objErs.Status = "Failure";
                            strMessage = "Your eDIS Request with <br> Internal Reference number: <b>" + HttpUtility.HtmlEncode(objErs.RefNum) + "</b> is <b><span class=\"red-text\" > Failed </span></b>";
                        }
                    }
                    else
                    {
                        // Neither depository was detected and there was no expError, so the
                        // request is logged and returned without a database write.
                        objErs.Status = "Failure";
                        strMessage = objErs.Remark = "Your eDIS request is failed due to some error, Kindly contact the Administrator";
                        ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS Response Exceeption: ", "Response depository should be either NSDL or CDSL.");
                        return;
                    }

                    // For NSDL the full reference is kept in strEDISRefNo and RefNum keeps only
                    // what follows its first ten characters, so a 16-character reference leaves
                    // its last 6. A reference shorter than ten characters throws into the catch.
                    // The serialized result becomes both the hidden-field value and the stored
                    // transdata.
                    if (!string.IsNullOrWhiteSpace(objErs.RefNum) && objErs.Depository == Constants.C_S_NSDL)
                    {
                        strEDISRefNo = objErs.RefNum;
                        objErs.RefNum = objErs.RefNum.Substring(10);
                        hdfldresponse.Value = transdata = JsonConvert.SerializeObject(objErs);
                    }

                    DataSet ds = null;
                    string errDesc = string.Empty;
                    // Success writes the quantity as an integer. If both result tables have rows,
                    // they drive the approved-quantity update directly.
                    if (objErs.Status.ToUpper() == "Success".ToUpper())
                    {
                        ds = dbWebAdmin.ExecuteDataSet("stp_WAInsertAndUpdateEDISResp", "Add", objErs.RefNum, objErs.dpId, objErs.clientId, objErs.isin, objErs.BrokerOrdrNo, Convert.ToInt32(objErs.BlkQty), objErs.TransRefNum, transdata, objErs.Status, "", "", "", strEDISRefNo, strxmldata, objErs.Depository);

                        if (ds != null && ds.Tables.Count > 1 && ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0)
                            GenericMethods.UpdateEDISApprovedQuantity(ds.Tables[0], ds.Tables[1]);
                        else if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            // When only the first table has rows, a one-row request table is built
                            // from this response, with the full NSDL reference as RefNo, and
                            // passed with that table.
                            DataTable dtRequest = new DataTable();
                            dtRequest.Columns.Add("ISIN", typeof(string));
                            dtRequest.Columns.Add("Qty", typeof(string));
                            dtRequest.Columns.Add("RefNo", typeof(string));
                            dtRequest.Columns.Add("Status", typeof(string));

                            DataRow dtRows = dtRequest.NewRow();
                            dtRows["ISIN"] = objErs.isin;
                            dtRows["Qty"] = objErs.BlkQty;
                            dtRows["RefNo"] = strEDISRefNo;
                            dtRows["Status"] = objErs.Status;
                            dtRequest.Rows.Add(dtRows);
                            GenericMethods.UpdateEDISApprovedQuantity(dtRequest, ds.Tables[0]);
                        }
                    }
                    else
                    {
                        // Failure writes a zero quantity together with the status code and remark.
                        ds = dbWebAdmin.ExecuteDataSet("stp_WAInsertAndUpdateEDISResp", "Add", objErs.RefNum, objErs.dpId, objErs.clientId, objErs.isin, objErs.BrokerOrdrNo, 0, objErs.TransRefNum, transdata, objErs.Status, "", objErs.StatusCode, objErs.Remark, strEDISRefNo, strxmldata, objErs.Depository);

                        // CDSL codes are translated through the cached map, and the reason stays
                        // empty when a code is unknown; other depositories use the remark text.
                        // The reason is HTML-encoded before it is appended.
                        if (objErs.Depository == Constants.C_S_CDSL && objErs.StatusCode != "")
                        {
                            if (dcErrorCodes.ContainsKey(objErs.StatusCode))
                                errDesc = dcErrorCodes[objErs.StatusCode];
                        }
                        else
                            errDesc = objErs.Remark;

                        strMessage = strMessage + "<br> due to <b>" + HttpUtility.HtmlEncode(errDesc) + "</b>";
                    }

                    // Runs only when per-record XML exists and the procedure returned rows. Failed
                    // rows get their cached error description both in table 0 and in the grid
                    // table. Table 0 as a whole is then serialized into ScripDetails for the
                    // webhook.
                    if (!string.IsNullOrWhiteSpace(strxmldata) && ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        // The new column is filled only for failed rows whose StatusCode is in the
                        // map; all other rows keep a null value in it.
                        ds.Tables[0].Columns.Add("ErrorDesc");
                        DataTable dt = new DataTable();
                        dt.Columns.Add("ISIN");
                        dt.Columns.Add("ISINName");
                        dt.Columns.Add("ErrorDesc");
                        for (int iCounter = 0; iCounter < ds.Tables[0].Rows.Count; iCounter++)
                        {
                            if (Convert.ToString(ds.Tables[0].Rows[iCounter]["Status"]).ToUpper() == "Failure".ToUpper())
                            {
                                DataRow dtRow = dt.NewRow();
                                dtRow["ISIN"] = Convert.ToString(ds.Tables[0].Rows[iCounter]["ISIN"]);
                                dtRow["ISINName"] = Convert.ToString(ds.Tables[0].Rows[iCounter]["ISINName"]);
                                if (dcErrorCodes.ContainsKey(Convert.ToString(ds.Tables[0].Rows[iCounter]["StatusCode"])))
                                    dtRow["ErrorDesc"] = dcErrorCodes[Convert.ToString(ds.Tables[0].Rows[iCounter]["StatusCode"])];

                                dt.Rows.Add(dtRow);

                                if (dcErrorCodes.ContainsKey(Convert.ToString(ds.Tables[0].Rows[iCounter]["StatusCode"])))
                                    ds.Tables[0].Rows[iCounter]["ErrorDesc"] = dcErrorCodes[Convert.ToString(ds.Tables[0].Rows[iCounter]["StatusCode"])];

                            }
                        }
                        // The grid and its heading appear only when at least one record failed.
                        if (dt.Rows.Count > 0)
                        {
                            grdResp.DataSource = dt;
                            grdResp.DataBind();
                            strDesc = "<b>However, few request are failed due to below reason:</b>";
                        }
                        objErs.ScripDetails = JsonConvert.SerializeObject(ds.Tables[0]);
                    }

                    EDISAPIResposne objEDISAPIResp = new EDISAPIResposne();
                    string strProductCode = string.Empty;
                    // Reading and removing under the lock means each pending entry is consumed by
                    // at most one callback. NSDL entries are looked up by the full reference, CDSL
                    // entries by the request id.
                    lock (dceDISAPIResponse)
                    {
                        if (objErs.Depository == Constants.C_S_NSDL && strEDISRefNo != "" && strEDISRefNo != null)
                        {
                            if (dceDISAPIResponse.ContainsKey(strEDISRefNo))
                            {
                                objEDISAPIResp = dceDISAPIResponse[strEDISRefNo];
                                dceDISAPIResponse.Remove(strEDISRefNo);
                            }
                        }
                        else if (objErs.Depository == Constants.C_S_CDSL && objErs.BrokerOrdrNo != "" && objErs.BrokerOrdrNo != null)
                        {
                            if (dceDISAPIResponse.ContainsKey(objErs.BrokerOrdrNo))
                            {
                                objEDISAPIResp = dceDISAPIResponse[objErs.BrokerOrdrNo];
                                dceDISAPIResponse.Remove(objErs.BrokerOrdrNo);
                            }
                        }
                    }

                    // objEDISAPIResp starts as a new instance, so this holds unless the dictionary
                    // stored a null value.
                    if (objEDISAPIResp != null)
                    {
                        // Identity fields come from the procedure's result: for CDSL from the
                        // first row of table 1, for NSDL from the first row of table 0.
                        // ProductCode, when present, later decides whether the redirection form is
                        // prepared.
                        if (objErs.UserId == null || objErs.GroupId == null || objErs.ReqId == null)
                        {
                            if (objErs.Depository == "CDSL" && ds != null && ds.Tables.Count > 1 && ds.Tables[1].Rows.Count > 0)
                            {
                                objErs.UserId = Convert.ToString(ds.Tables[1].Rows[0]["UserId"]);
                                objErs.GroupId = Convert.ToString(ds.Tables[1].Rows[0]["GroupId"]);
                                objErs.ReqId = Convert.ToString(ds.Tables[1].Rows[0]["ReqId"]);
                                if (ds.Tables[1].Columns.Contains("ProductCode"))
                                    strProductCode = Convert.ToString(ds.Tables[1].Rows[0]["ProductCode"]);
                            }
                        }

                        if (objErs.UserId == null || objErs.GroupId == null || objErs.ReqId == null)
                        {
                            if (objErs.Depository == "NSDL" && ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                            {
                                objErs.UserId = Convert.ToString(ds.Tables[0].Rows[0]["UserId"]);
                                objErs.GroupId = Convert.ToString(ds.Tables[0].Rows[0]["GroupId"]);
                                objErs.ReqId = Convert.ToString(ds.Tables[0].Rows[0]["ReqId"]);
                                if (ds.Tables[0].Columns.Contains("ProductCode"))
                                    strProductCode = Convert.ToString(ds.Tables[0].Rows[0]["ProductCode"]);
                            }
                        }
                    }

                    // Serialized last so the hidden field carries the identity fields and
                    // ScripDetails; PostEdisResponseOnWebhook does nothing while this value is
                    // empty.
                    hdfldresponse.Value = JsonConvert.SerializeObject(objErs);
                    PostEdisResponseOnWebhook("A", strProductCode, errDesc, objErs);
                }
            }

           

        }
        catch (Exception ex)
        {
            // Any exception replaces the result with a generic failure; nothing is written to the
            // database here and no webhook is sent.
            EDISReqResp objErs = new EDISReqResp();
            objErs.Status = "Failure";
            strMessage = objErs.Remark = "Your EDIS request is failed due to some error, Kindly contact the Administrator";
            hdfldresponse.Value = JsonConvert.SerializeObject(objErs);
            ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS Response Exceeption: ", ex.Message);
        }
    }

    /// <summary>
    /// Handles CDSL cancellation callbacks like the CDSL branch of Page_Load. RevocReqId supplies
    /// the reference and DP key lookup, RevocResId and RevocResStatus give the outcome, and the
    /// webhook is called with mode "R". Exceptions become a generic cancellation failure in the
    /// hidden field.
    /// </summary>
    private void ProcessRevokeResponse(NameValueCollection nvcResp)
    {
        try
        {
            EDISReqResp objErs = new EDISReqResp();
            DataSet ds = null;
            // Always true when called from Page_Load, which checks the same key first.
            if (nvcResp.AllKeys.Contains("TransResDtls"))//For CDSL depository
            {
                objErs.Depository = Constants.C_S_CDSL;
                // RevocReqId serves as both reference and broker order number; its first six
                // characters select the DP key in check mode.
                objErs.RefNum = Convert.ToString(nvcResp["RevocReqId"]);
                objErs.BrokerOrdrNo = Convert.ToString(nvcResp["RevocReqId"]);
                ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS CDSL Revoke Encrypted Transaction Response Data: ", Convert.ToString(nvcResp["TransResDtls"]));
                string strEncyptionKey = FT.GenericBL.ConfigManager.EDIS_CDSL_ENCRDECR_KEY;
                try
                {
                    string sDPId = string.Empty;
                    if (FT.GenericBL.ConfigManager.EDIS_DP_CHECK_MODE == "1")
                    {
                        // Same key lookup as the authorisation path; a short id or a missing row
                        // keeps the default key through the catch.
                        sDPId = objErs.RefNum.Substring(0, 6);
                        DataSet dsEDIS = GenericMethods.GetEDISDetails(string.Empty);
                        if (dsEDIS != null && dsEDIS.Tables.Count > 0 && dsEDIS.Tables[0].Rows.Count > 0)
                        {
                            DataTable dtEDIS = dsEDIS.Tables[0];
                            string strFilter = "sDPId = '" + sDPId.Replace("'", "''") + "' AND sDepository = '" + Constants.C_S_CDSL + "'";
                            DataRow[] dRows = dtEDIS.Select(strFilter);
                            if (dtEDIS.Columns.Contains("sEncryptionKey"))
                                strEncyptionKey = FT.GenericBL.ConfigManager.AESEncodeDecode(Convert.ToString(dRows[0]["sEncryptionKey"]), 'D');
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteLog("EDISGatewayResponse.aspx", "Exception while trying to fetch CDSL Encryption key for ReqId: " + objErs.RefNum + ", continue with default encryption key: ", ex.Message);
                }


                transdata = GenericMethods.AESDecryptData(Convert.ToString(nvcResp["TransResDtls"]), strEncyptionKey);

                // An empty decryption result returns early without a database write, hidden-field
                // JSON or webhook.
                if (transdata != "" && transdata.Length > 0)
                {
                    ErrorLog.WriteLog("EDISGatewayResponse.aspx", "CDSL Revoke Transaction Response Data: ", transdata);
                    dynamic objResp = JsonConvert.DeserializeObject(transdata);
                    objErs.RefNum = "0";
                    objErs.TransRefNum = objResp.TransResDtls.RevocResId;
                    objErs.Status = objResp.TransResDtls.RevocResStatus;
                    // ResError is converted and trimmed, so surrounding spaces do not defeat the
                    // error-code lookup or the empty check below.
                    objErs.StatusCode = Convert.ToString(objResp.TransResDtls.ResError).Trim();

                    if (objResp.TransResDtls.RecordResDtls != null)
                    {
                        JArray jaRecordResDtls = JArray.Parse(objResp.TransResDtls.RecordResDtls.ToString());
                        strxmldata = GenericMethods.CreateEDISRevokeRespDetailsXML(jaRecordResDtls);
                    }

                    // RevocResStatus "0" is the only success value; anything else maps to Failure.
                    objErs.Status = objErs.Status == "0" ? "Success" : "Failure";
                    objErs.Remark = objResp.TransResDtls.Remarks;
                    if (objErs.Status.ToUpper() == "Success".ToUpper())
                        strMessage = "Your eDIS Cancellation Request is <b><span class=\"green-text\"> Successful </span> </b> with <br> Internal Reference number: <b>" + objResp.TransResDtls.RevocReqId + "</b> and <br> eDIS Reference number: <b>" + objErs.TransRefNum + "</b>.";
                    else
                        strMessage = "Your eDIS Cancellation Request with <br> Internal Reference number: <b>" + objResp.TransResDtls.RevocReqId + "</b> is <b><span class=\"red-text\" > Failed </span></b> ";
                }
                else
                {
                    objErs.Status = "Failure";
                    strMessage = objErs.Remark = "Your eDIS Cancellation request is failed due to some error, Kindly contact the Administrator";
                    ErrorLog.WriteLog("EDISGatewayResponse.aspx", "EDIS Cancellation Response Exceeption: ", "Response Structure is not proper or invalid decryption Key for CDSL depository.");
                    return;
                }
            }

            string errDesc = string.Empty;
            if (objErs.Status.ToUpper() == "Success".ToUpper())
            {
                // On success, true is passed as the extra argument to the quantity update, and
                // only when both tables have rows; there is no single-table fallback here.
                ds = dbWebAdmin.ExecuteDataSet("stp_WAInsertAndUpdateEDISResp", "Add", objErs.RefNum, objErs.dpId, objErs.clientId, objErs.isin, objErs.BrokerOrdrNo, Convert.ToInt32(objErs.BlkQty), objErs.TransRefNum, transdata, objErs.Status, "", "", "", strEDISRefNo, strxmldata, objErs.Depository);

                if (ds != null && ds.Tables.Count > 1 && ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0)
                    GenericMethods.UpdateEDISApprovedQuantity(ds.Tables[0], ds.Tables[1], true);
            }
            else
            {
                ds = dbWebAdmin.ExecuteDataSet("stp_WAInsertAndUpdateEDISResp", "Add", objErs.RefNum, objErs.dpId, objErs.clientId, objErs.isin, objErs.BrokerOrdrNo, 0, objErs.TransRefNum, transdata, objErs.Status, "", objErs.StatusCode, objErs.Remark, strEDISRefNo, strxmldata, objErs.Depository);

                // Same reason choice as authorisation: the cached description for CDSL codes,
                // otherwise the remark.
                if (objErs.Depository == Constants.C_S_CDSL && objErs.StatusCode != "")
                {
                    if (dcErrorCodes.ContainsKey(objErs.StatusCode))
                        errDesc = dcErrorCodes[objErs.StatusCode];
                }
                else
                    errDesc = objErs.Remark;

                strMessage = strMessage + "<br> due to <b>" + errDesc + "</b>";
            }

            // Same failed-record grid and ScripDetails build as the authorisation path, driven by
            // the revoke XML.
            if (!string.IsNullOrWhiteSpace(strxmldata) && ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                ds.Tables[0].Columns.Add("ErrorDesc");
                DataTable dt = new DataTable();
                dt.Columns.Add("ISIN");
                dt.Columns.Add("ISINName");
                dt.Columns.Add("ErrorDesc");
                for (int iCounter = 0; iCounter < ds.Tables[0].Rows.Count; iCounter++)
                {
                    if (Convert.ToString(ds.Tables[0].Rows[iCounter]["Status"]).ToUpper() == "Failure".ToUpper())
                    {
                        DataRow dtRow = dt.NewRow();
                        dtRow["ISIN"] = Convert.ToString(ds.Tables[0].Rows[iCounter]["ISIN"]);
                        dtRow["ISINName"] = Convert.ToString(ds.Tables[0].Rows[iCounter]["ISINName"]);
                        if (dcErrorCodes.ContainsKey(Convert.ToString(ds.Tables[0].Rows[iCounter]["StatusCode"])))
                            dtRow["ErrorDesc"] = dcErrorCodes[Convert.ToString(ds.Tables[0].Rows[iCounter]["StatusCode"])];

                        dt.Rows.Add(dtRow);

                        if (dcErrorCodes.ContainsKey(Convert.ToString(ds.Tables[0].Rows[iCounter]["StatusCode"])))
                            ds.Tables[0].Rows[iCounter]["ErrorDesc"] = dcErrorCodes[Convert.ToString(ds.Tables[0].Rows[iCounter]["StatusCode"])];
                    }
                }
                if (dt.Rows.Count > 0)
                {
                    grdResp.DataSource = dt;
                    grdResp.DataBind();
                    strDesc = "<b>However, few request are failed due to below reason:</b>";
                }
                objErs.ScripDetails = JsonConvert.SerializeObject(ds.Tables[0]);
            }

            EDISAPIResposne objEDISAPIResp = new EDISAPIResposne();
            string strProductCode = string.Empty;
            // Consumes the pending entry under the lock; Depository was set to CDSL above, so the
            // lookup is by RevocReqId.
            lock (dceDISAPIResponse)
            {
                if (objErs.Depository == Constants.C_S_NSDL && strEDISRefNo != "" && strEDISRefNo != null)
                {
                    if (dceDISAPIResponse.ContainsKey(strEDISRefNo))
                    {
                        objEDISAPIResp = dceDISAPIResponse[strEDISRefNo];
                        dceDISAPIResponse.Remove(strEDISRefNo);
                    }
                }
                else if (objErs.Depository == Constants.C_S_CDSL && objErs.BrokerOrdrNo != "" && objErs.BrokerOrdrNo != null && dceDISAPIResponse.ContainsKey(objErs.BrokerOrdrNo))
                {
                    objEDISAPIResp = dceDISAPIResponse[objErs.BrokerOrdrNo];
                    dceDISAPIResponse.Remove(objErs.BrokerOrdrNo);
                }
            }

            // Identity fields are filled from the procedure's result tables exactly as in
            // Page_Load.
            if (objEDISAPIResp != null)
            {
                if (objErs.UserId == null || objErs.GroupId == null || objErs.ReqId == null)
                {
                    if (objErs.Depository == "CDSL" && ds != null && ds.Tables.Count > 1 && ds.Tables[1].Rows.Count > 0)
                    {
                        objErs.UserId = Convert.ToString(ds.Tables[1].Rows[0]["UserId"]);
                        objErs.GroupId = Convert.ToString(ds.Tables[1].Rows[0]["GroupId"]);
                        objErs.ReqId = Convert.ToString(ds.Tables[1].Rows[0]["ReqId"]);
                        if (ds.Tables[1].Columns.Contains("ProductCode"))
                            strProductCode = Convert.ToString(ds.Tables[1].Rows[0]["ProductCode"]);
                    }
                }

                if (objErs.UserId == null || objErs.GroupId == null || objErs.ReqId == null)
                {
                    if (objErs.Depository == "NSDL" && ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        objErs.UserId = Convert.ToString(ds.Tables[0].Rows[0]["UserId"]);
                        objErs.GroupId = Convert.ToString(ds.Tables[0].Rows[0]["GroupId"]);
                        objErs.ReqId = Convert.ToString(ds.Tables[0].Rows[0]["ReqId"]);
                        if (ds.Tables[0].Columns.Contains("ProductCode"))
                            strProductCode = Convert.ToString(ds.Tables[0].Rows[0]["ProductCode"]);
                    }
                }
            }
            // The final JSON is stored before the webhook, which needs it to be non-empty.
            hdfldresponse.Value = JsonConvert.SerializeObject(objErs);
            PostEdisResponseOnWebhook("R", strProductCode, errDesc, objErs);
        }
        catch (Exception ex)
        {
            // Any failure, including database or cache errors, produces a generic cancellation
            // failure in the hidden field.
            EDISReqResp objErs = new EDISReqResp();
            objErs.Status = "Failure";
            strMessage = objErs.Remark = "Your EDIS Cancellation request is failed due to some error, Kindly contact the Administrator";
            hdfldresponse.Value = JsonConvert.SerializeObject(objErs);
            ErrorLog.WriteLog("EDISGatewayResponse.aspx", "ProcessRevokeResponse", "EDIS Revoke Response Exceeption: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing unless a post URL is configured, or a redirection URL is configured and the
    /// product code is MOBILE API or WEB API. It also needs hdfldresponse already filled by the
    /// caller. Both actions can run in one call: the server-side post first, then the form
    /// retargeting. Exceptions are logged and not rethrown, so the page still renders its message.
    /// </summary>
    private void PostEdisResponseOnWebhook(string strMode, string sProductCode, string strErrorDesc, EDISReqResp objEdisResp)
    {
        try
        {
            if ((ConfigurationManager.AppSettings["EDIS_POST_RESPONSE_URL"] != null && ConfigurationManager.AppSettings["EDIS_POST_RESPONSE_URL"] != "") || (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["EDIS_REDIRECTION_URL"]) && (sProductCode == "MOBILE API" || sProductCode == "WEB API")))
            {
                if (hdfldresponse.Value != "")
                {
                    // Compact NSDL summary used as ScripDetails; its RefNum is always sent empty.
                    var EDISVerifyData = new { objEdisResp.isin, objEdisResp.BlkQty, objEdisResp.Status, objEdisResp.StatusCode, objEdisResp.BrokerOrdrNo, RefNum = string.Empty, ErrorDesc = strErrorDesc };

                    // ScripDetails is the compact summary for NSDL, the parsed table JSON when
                    // ScripDetails was built, and otherwise an empty string. Mode "A" becomes
                    // Authenticate and any other value Revoke.
                    var objEDISPostResponse = new
                    {
                        objEdisResp.Depository,
                        objEdisResp.dpId,
                        objEdisResp.clientId,
                        objEdisResp.isin,
                        objEdisResp.OriginalQty,
                        objEdisResp.BlkQty,
                        objEdisResp.Channel,
                        objEdisResp.Status,
                        objEdisResp.Remark,
                        objEdisResp.RefNum,
                        objEdisResp.TransRefNum,
                        objEdisResp.StatusCode,
                        ScripDetails = objEdisResp.Depository == "NSDL" ? (object)EDISVerifyData : objEdisResp.ScripDetails != null ? JsonConvert.DeserializeObject(objEdisResp.ScripDetails) : "",
                        objEdisResp.BrokerOrdrNo,
                        objEdisResp.ReqId,
                        objEdisResp.UserId,
                        objEdisResp.GroupId,
                        Mode = strMode == "A" ? "Authenticate" : "Revoke"
                    };

                    if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["EDIS_POST_RESPONSE_URL"]))
                    {
                        strPath = ConfigurationManager.AppSettings["EDIS_POST_RESPONSE_URL"];
                        ErrorLog.WriteLog("EDISGatewayResponse.aspx", "PostEdisResponseOnWebhook", "EDIS_POST_RESPONSE_URL: " + strPath);
                        HttpWebRequest objRequest = null;
                        // These ServicePointManager settings are process-wide, so they also apply
                        // to later outgoing requests in the application. The callback accepts a
                        // server certificate only when there are no policy errors.
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(customCertificateValidation);
                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        ServicePointManager.DefaultConnectionLimit = 9999;
                        objRequest = (HttpWebRequest)WebRequest.Create(strPath);
                        objRequest.Method = "POST";
                        objRequest.ContentType = "application/x-www-form-urlencoded";
                        objRequest.Accept = "*/*";
                        objRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; CK={CVxk71YSfgiE6+6P6ftT7lWzblrdvMbRqavYf/6OcMIH8wfE6iK7TNkcwFAsxeChX7qRAlQhvPWso3KI6Jthvnvls9scl+OnAEhsgv+tuvs=}; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                        // The body is a single form field named Response whose value is the JSON
                        // payload.
                        string postData = "Response=" + JsonConvert.SerializeObject(objEDISPostResponse);
                        ErrorLog.WriteLog("EDISGatewayResponse.aspx", "PostEdisResponseOnWebhook", "postData: " + postData);
                        // ContentLength is set from the UTF-8 byte count rather than the character
                        // count, which differ for non-ASCII text.
                        byte[] byteData = UTF8Encoding.UTF8.GetBytes(postData);
                        objRequest.ContentLength = byteData.Length;
                        objRequest.AllowAutoRedirect = true;
                        objRequest.KeepAlive = true;
                        using (Stream postStream = objRequest.GetRequestStream())
                        {
                            postStream.Write(byteData, 0, byteData.Length);
                            postStream.Close();
                        }
                        // The reply is read in 4096-byte chunks, each decoded as ASCII and
                        // appended. The accumulated text is logged after every chunk, so a long
                        // reply shows up in the log several times.
                        using (HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse())
                        using (BinaryReader sReader = new BinaryReader(objResponse.GetResponseStream()))
                        {
                            byte[] buff;
                            string sHeader = "";
                            while (true)
                            {
                                buff = sReader.ReadBytes(4096);
                                if (buff.Length == 0) break;

                                sHeader += Encoding.ASCII.GetString(buff);
                                ErrorLog.WriteLog("EDISGatewayResponse.aspx", "PostEdisResponseOnWebhook", "EDIS Webhook response: " + sHeader);
                            }
                            sReader.Close();
                            objResponse.Close();
                        }
                    }

                    // The page form is retargeted rather than calling out from the server. A
                    // hidden field named Response holds the same payload, the action becomes the
                    // redirection URL with the configured method (POST by default), and the form
                    // is hidden.
                    if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["EDIS_REDIRECTION_URL"]) && (sProductCode == "MOBILE API" || sProductCode == "WEB API"))
                    {
                        strPath = ConfigurationManager.AppSettings["EDIS_REDIRECTION_URL"];
                        ErrorLog.WriteLog("EDISGatewayResponse.aspx", "PostEdisResponseOnWebhook", "EDIS_REDIRECTION_URL: " + strPath);
                        string strDatas = JsonConvert.SerializeObject(objEDISPostResponse);
                        sOdinFEResp = hdfldresponse.Value;
                        // The result markup in edisdata is cleared before the hidden form is set
                        // up.
                        edisdata.InnerHtml = "";
                        HiddenField hdnField = new HiddenField();
                        hdnField.ID = "Response";
                        hdnField.Value = strDatas;

                        form1.Controls.Add(hdnField);
                        form1.Action = strPath;
                        form1.Method = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["EDIS_REDIRECTION_URL_METHOD"]) ? ConfigurationManager.AppSettings["EDIS_REDIRECTION_URL_METHOD"] : "POST";
                        form1.Style.Add("display", "none");
                        strDirectURLparams = "true";
                        ErrorLog.WriteLog("EDISGatewayResponse.aspx", "PostEdisResponseOnWebhook", "EDIS RESPONSE TO URL: " + strDatas);
                    }

                }
            }
        }
        catch (Exception ex)
        {
            // Logged twice: first the full exception, then a hint to check the post URL setting.
            ErrorLog.WriteLog("EDISGatewayResponse.aspx", "PostEdisResponseOnWebhook", "EDIS Response Exceeption: " + ex.ToString());
            ErrorLog.WriteLog("EDISGatewayResponse.aspx", "PostEdisResponseOnWebhook", "Kindly check EDIS_POST_RESPONSE_URL in web.config file. " + ex.Message);
        }
       
    }

    /// <summary>
    /// Set as the global validation callback in PostEdisResponseOnWebhook, so it is consulted for
    /// every HTTPS request made afterwards in the process.
    /// </summary>
    private bool customCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
    {
        // If the certificate is a valid, signed certificate, return true.
        return error == SslPolicyErrors.None;
    }
}
