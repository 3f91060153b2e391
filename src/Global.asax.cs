/*
 * Fills two application-wide cache entries at start-up: EDISErrorCodes, a map from error code to
 * description read from stp_WAGetEDISErrorCodes, and EDISAPIResp, an empty Dictionary<string,
 * EDISAPIResposne>. Both are NotRemovable with no expiry, so they stay for the life of the
 * application.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Caching;
using Microsoft.Practices.EnterpriseLibrary.Data;
using FT.GenericBL;

public class Global : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        Dictionary<string, string> dcErrorCodes = new Dictionary<string, string>();
        Database dbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING);
        DataSet dsErrorCodes = dbWebAdmin.ExecuteDataSet("stp_WAGetEDISErrorCodes");
        foreach (DataRow drErrorCode in dsErrorCodes.Tables[0].Rows)
            dcErrorCodes[Convert.ToString(drErrorCode["sErrorCode"])] = Convert.ToString(drErrorCode["sErrorDesc"]);

        HttpRuntime.Cache.Insert("EDISErrorCodes", dcErrorCodes, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
        HttpRuntime.Cache.Insert("EDISAPIResp", new Dictionary<string, EDISAPIResposne>(), null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
        ErrorLog.WriteLog("Global.asax", "Application_Start", "EDIS error codes loaded: " + dcErrorCodes.Count);
    }
}
