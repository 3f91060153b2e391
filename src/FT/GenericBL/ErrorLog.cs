/*
 * Appends timestamped lines, "time | page | title | text", to App_Data/ErrorLog.txt under the
 * application root, creating the folder when it is missing; a static lock keeps concurrent writers
 * in this process from interleaving lines.
 */
using System;
using System.IO;
using System.Web;

namespace FT.GenericBL
{
    public static class ErrorLog
    {
        private static readonly object objLock = new object();

        // Appends a line to App_Data/ErrorLog.txt under the site's root.
        public static void WriteLog(string strPage, string strTitle, string strText)
        {
            string strDir = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data");
            lock (objLock)
            {
                Directory.CreateDirectory(strDir);
                File.AppendAllText(Path.Combine(strDir, "ErrorLog.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + strPage + " | " + strTitle + " | " + strText + Environment.NewLine);
            }
        }
    }
}
