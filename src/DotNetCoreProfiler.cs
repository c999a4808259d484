/*
 * Traces ASP.NET Core requests and the work they trigger. CMpr runs at request entry: it creates
 * or adopts a per-request ThreadSpecific state, keeps it in a [ThreadStatic] field and in
 * CallContexts under "StartTrac", and hands request details to Imports. Later hooks look that
 * state up through FetchThreadObj and pass their data to Imports; most of them do nothing when no
 * state exists. These hooks cover function entry and exit, database calls, outgoing HTTP calls,
 * queues, tasks, loggers and exceptions. Entry and exit hooks share per-request counters that cap
 * how many calls are reported. ResetTObj clears the state when the agent output marks the
 * transaction end, in Meh, or when a task finishes.
 */
using telvoNia;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data.Common;
using System.Data;
using System.Runtime.ExceptionServices;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
namespace telvoNia
{
    /// <summary>
    /// Every member is static; per-request data lives in ThreadSpecific objects, never in instances
    /// of this class.
    /// </summary>
    [Serializable]
    [System.Security.SecuritySafeCritical]
    public class DotNetCoreProfiler : Imports
    {

        /// <summary>
        /// Each thread sees its own reference here. Work that continues on another thread finds the
        /// state through the call context instead, as FetchThreadObj does.
        /// </summary>
        [ThreadStatic]
        static ThreadSpecific threadObj = null;
        /// <summary>
        /// MDELog compares its flag with this value. A match means the object is a DbConnection
        /// being opened; any other flag means it is a DbCommand.
        /// </summary>
        static int DB_CONN_OPEN = 108;

        /// <summary>
        /// Checks this thread's own field first, then the object CallContexts holds in the logical
        /// "StartTrac" slot. A null result means no request is being tracked, and every caller
        /// treats it that way.
        /// </summary>
        static internal ThreadSpecific FetchThreadObj()
        {
            // Retrieve the thread Specific Object
            if (threadObj != null)
            {
                return threadObj;
            }
            else
            {
                object o = CallContexts.LogicalGetData("StartTrac");
                if (o != null)
                {
                    return (ThreadSpecific)o;
                }
            }
            return null;
        }

        /// <summary>
        /// Reports an entry through nef only while callLimit is below limit, then counts it. Past
        /// the cap, a positive limit raises isUnderLimit so that CEELog can tell the matching exit
        /// was not reported. Example: with isUnderLimit at 1, an over-limit entry makes it 2, and
        /// that call's exit only brings it back to 1 without calling neef.
        /// </summary>
        static void CELog(System.UIntPtr functionID, System.UIntPtr fType, int limit, ref int callLimit, ref int isUnderLimit)
        {
            if (callLimit < limit)
            {
                nef(functionID, fType);
                callLimit++;
            }
            else
            {
                if (limit > 0)
                    isUnderLimit++;
                return;
            }
        }

        /// <summary>
        /// Exit counterpart of CELog. At 1 the exit is reported through neef; above 1 it consumes
        /// one suppressed entry; at 0 or below nothing happens.
        /// </summary>
        static void CEELog(System.UIntPtr functionID, ref int isUnderLimit)
        {
            if (isUnderLimit == 1)
            {
                neef(functionID);
            }
            else if (isUnderLimit > 1)
            {
                isUnderLimit--;
            }
        }

        /// <summary>
        /// cType picks the counter pair. 226 uses the function counters, 300 to 305 (the range test
        /// is exclusive) use the database counters, and every other value uses the second function
        /// pair, which shares the maxFuncLimit cap.
        /// </summary>
        public static void Efn(ulong functionID, int cType)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                if (cType == 226)
                {
                    CELog((UIntPtr)functionID, (UIntPtr)cType, tObj.maxFuncLimit, ref tObj.funcLimit, ref tObj.isFuncUnderLimit);
                }
                else if (cType > 299 && cType < 306)
                {
                    CELog((UIntPtr)functionID, (UIntPtr)cType, tObj.maxDBLimit, ref tObj.DbCallLimit, ref tObj.isDBUnderLimit);
                }
                else
                {
                    CELog((UIntPtr)functionID, (UIntPtr)cType, tObj.maxFuncLimit, ref tObj.cutFuncLimit, ref tObj.isCutFuncUnderLimit);
                }
            }
        }

        /// <summary>
        /// The exit must come with the same cType as its Efn so that it works on the same
        /// isUnderLimit counter the entry may have raised.
        /// </summary>
        public static void Eefn(ulong functionID, int cType)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                if (cType == 226)
                {
                    CEELog((UIntPtr)functionID, ref tObj.isFuncUnderLimit);
                }
                else if (cType > 299 && cType < 306)
                {
                    CEELog((UIntPtr)functionID, ref tObj.isDBUnderLimit);
                }
                else
                {
                    CEELog((UIntPtr)functionID, ref tObj.isCutFuncUnderLimit);
                }
            }
        }

        /// <summary>
        /// Parses '|'-separated records of ','-separated fields and sends each value to DCStat,
        /// with the record's first field parsed as an int. Any exception is swallowed, whether from
        /// a short record, a bad number or a failing load or invoke, and the records not yet
        /// handled are dropped.
        /// </summary>
        static void ReportRecords(string inpStr, int dcMethod)
        {
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj == null)
                return;
            try
            {
                // Input of length 0 or 1 carries no record and is ignored.
                if (inpStr != null && inpStr.Length > 1)
                {
                    String[] tokens = inpStr.Split('|');
                    if (tokens != null && tokens.Length > 0)
                    {
                        // The loop stops before the last token, so the piece after the final '|'
                        // is never read. Example: "a|b|" splits into "a", "b" and "" and handles
                        // only "a" and "b".
                        for (int j = 0; j < tokens.Length - 1; j++)
                        {
                            String[] celtokens = tokens[j].Split(',');
                            if (celtokens != null && celtokens.Length > 0)
                            {
                                if (dcMethod == 0)
                                {
                                    // With dcMethod 0, fields 3, 4 and 5 give an assembly path, a
                                    // type name and a public method name. The method is invoked
                                    // statically with no arguments, and its result's text becomes
                                    // the value.
                                    Assembly curAssembly = Assembly.LoadFrom(celtokens[3]);
                                    if (curAssembly != null)
                                    {
                                        Type curType = curAssembly.GetType(celtokens[4]);
                                        if (curType != null)
                                        {
                                            MethodInfo info = curType.GetMethod(celtokens[5]);
                                            if (info != null)
                                            {
                                                DCStat(info.Invoke(null, null).ToString(), int.Parse(celtokens[0]));
                                            }
                                        }
                                    }
                                }
                                else if (dcMethod == 1)
                                {
                                    // With dcMethod 1, field 3 is a key into dcmap. dcmap is read
                                    // only after stdc or stdc1 has set Dcinitialize for this
                                    // state, so no value is sent before that.
                                    if (tObj.Dcinitialize)
                                    {
                                        string value = dcmap.GetData(celtokens[3]);
                                        if (value != null)
                                        {
                                            DCStat(value, int.Parse(celtokens[0]));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cuts the buffer at the first split marker: part 0 is the text before it, and part 1
        /// starts at the marker itself. With no marker the result is null, which makes
        /// CollectDataProc skip every record.
        /// </summary>
        static String[] SplitStrings(string strInp)
        {
            string[] fTokens = null;
            int startIndex = strInp.IndexOf("eGTSS");
            if (startIndex != -1)
            {
                fTokens = new string[2];
                fTokens[0] = strInp.Substring(0, startIndex);
                fTokens[1] = strInp.Substring(startIndex);
            }
            return fTokens;
        }

        /// <summary>
        /// Each part loses its first nine characters as a header, and the rest goes to
        /// ReportRecords. Part 0 uses dcMethod 0 and part 1 uses dcMethod 1, so the part's index
        /// doubles as the method. Parts of nine characters or fewer are skipped.
        /// </summary>
        static bool CollectDataProc(string inpBuf)
        {
            string records = "";
            int i = 0;
            bool isEndTxn = false;

            // The returned flag depends only on these end markers, not on whether a split marker
            // was found. CMpr uses it to close the transaction.
            if (inpBuf.Contains("eGTEnd|~|") || inpBuf.Contains("eGTSSF|~|"))
            {
                isEndTxn = true;
            }
            string[] tokens = SplitStrings(inpBuf);
            while (i < 2 && tokens != null)
            {
                if (tokens[i].Length > 9)
                {
                    records = tokens[i].Substring(9);
                    if (records.Length > 0)
                    {
                        ReportRecords(records, i);
                    }
                }
                i++;
            }
            return isEndTxn;
        }

        // To get application name.
        static string GetSiteName()
        {
            // Returns null when the variable is unset; CMpr then keeps the name it took from the
            // Host.
            return Environment.GetEnvironmentVariable("EG_DOTNETCORE_SITENAME");
        }

        /// <summary>
        /// Request hook. contxt is used as the HttpContext when its text names a
        /// DefaultHttpContext; otherwise its HttpContext property is read through Reflector. The
        /// method then starts new state, adopts an incoming GUID, or works with what FetchThreadObj
        /// finds. It reports the request through Imports.Npr and closes the transaction when the
        /// agent output marks the end.
        /// </summary>
        public static void CMpr(object contxt, int flag) 
        {
            if (contxt != null )
            {
                Microsoft.AspNetCore.Http.HttpContext c = null;
                if(contxt.ToString().Contains(".DefaultHttpContext"))
                {
                    c = (Microsoft.AspNetCore.Http.HttpContext)contxt;
                }
                else
                {
                    c = (Microsoft.AspNetCore.Http.HttpContext)(Reflector.GetReqObject(contxt, "HttpContext"));
                }
                if (c != null)
                {
                    Microsoft.AspNetCore.Http.HttpRequest request = c.Request;
                    if (request != null)
                    {
                        string parentTxnGUID = "-";
                        string reqURL = "";
                        if (request.Scheme != null)
                        {
                            if (request.Path != null)
                            {
                                // The URL is built only to filter static files below. It is
                                // scheme, host and path, with no query string.
                                reqURL = request.Scheme + "://" + request.Host.ToString() + (request.Path);
                            }
                        }
                        // This is a substring test on the whole URL, so a path such as
                        // "/data.json" also matches ".js" and is not traced.
                        if (reqURL.Contains(".js") || reqURL.Contains(".css") || reqURL.Contains(".map") || reqURL.Contains(".ico"))
                        {
                            return;
                        }

                        // A missing header yields empty StringValues, and the string conversion
                        // then gives null.
                        string guidHeader = (string)request.Headers["eG-GUID"];
                        // With no incoming GUID and no state on this thread, a new transaction
                        // starts as root node "1" under a fresh GUID. The threadObj test keeps a
                        // thread that is already tracked from restarting.
                        if (guidHeader == null && threadObj == null)
                        {
                            // Create the Thread Specific Object and store it in CallContext so that it could be stored for each thread.
                            threadObj = new ThreadSpecific();

                            // Save the thread specific data to an ID retrievable by any .NET application running on this thread
                            CallContexts.SetData("StartTrac", threadObj);
                            // The state goes into both slots; FetchThreadObj later reads the
                            // logical one.
                            CallContexts.LogicalSetData("StartTrac", threadObj);
                            threadObj.nodeCount = 1;

                            threadObj.reqGUID = Guid.NewGuid().ToString();

                            threadObj.nodeStr = threadObj.nodeCount.ToString();

                            if (threadObj.RumEnabled == true)
                            {
                                // The value is GUID, "#~#", node, then a fixed "||0". Example:
                                // node 1 gives "<guid>#~#1||0".
                                string btmVal = threadObj.reqGUID + "#~#" + threadObj.nodeStr + "||0";
                                StringValues s = request.Headers["EGRUM"];
                                // Ajax requests, which send "isAjax:true" in the RUM header, get
                                // the value as a response header. Other requests get a cookie that
                                // is readable by script (HttpOnly false) and sent only over HTTPS
                                // (Secure true).
                                if (s.ToString() == "isAjax:true")
                                {
                                    c.Response.Headers.Append("EGRUM_BTM", btmVal);
                                }
                                else
                                {
                                    Microsoft.AspNetCore.Http.CookieOptions o = new Microsoft.AspNetCore.Http.CookieOptions();
                                    o.HttpOnly = false;
                                    o.Secure = true;
                                    c.Response.Cookies.Append("EGRUM_BTM", btmVal, o);                                    
                                }
                            }
                        }
                        else if (flag == 1 && guidHeader != null)
                        {
                            // Create the Thread Specific Object and store it in CallContext so that it could be stored for each thread.
                            threadObj = new ThreadSpecific();

                            // Save the thread specific data to an ID retrievable by any .NET application running on this thread
                            CallContexts.SetData("StartTrac", threadObj);
                            // flag 1 with an incoming GUID header makes this request a child of
                            // the caller, even if the thread already had state.
                            CallContexts.LogicalSetData("StartTrac", threadObj);
                            threadObj.nodeCount = 1;

                            StringValues s = request.Headers["eG-GUID"];
                            // The header has the form GUID#~#node. Example: "abc#~#1.2" gives
                            // reqGUID "abc" and nodeStr "1.2", so this request's outgoing calls
                            // become 1.2.1, 1.2.2 and so on. Without the separator, both fields
                            // keep the values ThreadSpecific starts with.
                            string[] split_guidhdr = s.ToString().Split(new String[] { "#~#" }, StringSplitOptions.None);
                            if (split_guidhdr.Length > 1)
                            {
                                threadObj.reqGUID = split_guidhdr[0];
                                threadObj.nodeStr = split_guidhdr[1];
                            }
                            
                            if (threadObj.RumEnabled == true)
                            {
                                string btmVal = threadObj.reqGUID + "#~#" + threadObj.nodeStr + "||0";
                                s = request.Headers["EGRUM"];
                                if (s.ToString() == "isAjax:true")
                                {
                                    c.Response.Headers.Append("EGRUM_BTM", btmVal);
                                }
                                else
                                {
                                    Microsoft.AspNetCore.Http.CookieOptions o = new Microsoft.AspNetCore.Http.CookieOptions();
                                    o.HttpOnly = false;
                                    o.Secure = true;
                                    c.Response.Cookies.Append("EGRUM_BTM", btmVal, o); 
                                }
                            }
                        }
                        // Re-read so that a request matching neither branch can still pick up
                        // state from the call context; with none, the request is not traced.
                        threadObj = FetchThreadObj();
                        if (threadObj == null)
                            return;


                        // Headers are flattened as key=value#~# pairs. A pair that would push the
                        // total past 2000 characters ends the loop, so the remaining headers are
                        // dropped whole. Example: with 1990 characters collected, a 15-character
                        // pair stops the loop. "none" survives only when Headers is null.
                        string headerAttrs = "none";
                        if (request.Headers != null)
                        {
                            headerAttrs = "";
                            string str = "";
                            foreach (string key1 in request.Headers.Keys)
                            {
                                str = key1 + "=" + (string)request.Headers[key1] + "#~#";
                                if (str.Length + headerAttrs.Length > 2000)
                                    break;
                                headerAttrs = headerAttrs + str;
                            }
                        }

                        // Cookies follow the same 2000-character pair rule as headers.
                        var cookieAttrs = "none";
                        if (request.Cookies != null)
                        {
                            cookieAttrs = "";
                            string str = "";
                            foreach (string key1 in request.Cookies.Keys)
                            {
                                str = key1 + "=" + (string)request.Cookies[key1] + "#~#";
                                if (str.Length + cookieAttrs.Length > 2000)
                                    break;
                                cookieAttrs = cookieAttrs + str;
                            }
                        }

                        // With no remote address, the IPv6 loopback text is recorded.
                        string userIP = c.Connection.RemoteIpAddress?.ToString();
                        if(userIP == null)
                        {
                            userIP = "::1"; // IPv6 localhost.
                        }

                        var usrAgent = (string)request.Headers["User-Agent"];

                        if (usrAgent == null)
                        {
                            usrAgent = " ";
                        }


                        string pageName = request.Path + request.QueryString;


                        // Host is split at ':', so "localhost:5000" gives appName "5000", while a
                        // host without a port keeps its full text. Any non-empty site-name
                        // variable, even whitespace, overrides both.
                        string appName = request.Host.ToString();
                        string[] tokenHName = appName.Split(':');
                        if (tokenHName.Length > 1)
                            appName = tokenHName[1];

                        if (appName == null)
                        {
                            appName = " ";
                        }

                        string envSiteName = GetSiteName();
                        if (!String.IsNullOrEmpty(envSiteName) || !String.IsNullOrWhiteSpace(envSiteName))
                        {
                            appName = envSiteName;
                        }

                        // colBC sends values only while SiteName is set to something other than "
                        // ".
                        threadObj.SiteName = appName;

                        // PathBase is the path the app is mounted under; an app at the root
                        // reports "/".
                        string webPath = "/";
                        if (request.PathBase.HasValue)
                            webPath = request.PathBase;

                        // With data collection on, the buffer starts with room for 10,240
                        // characters; otherwise it grows as needed.
                        int StringBufferSize = 10*1024;
                        StringBuilder agentBuffer;
                        if (threadObj.DcEnabled == true)
                        {
                            agentBuffer = new StringBuilder(StringBufferSize);
                        }
                        else
                        {
                            agentBuffer = new StringBuilder();
                        }
                        // Npr fills agentBuffer with the text that CollectDataProc parses. The
                        // parent GUID here is always "-". Local and UTC times are sent as
                        // dd/MM/yyyy HH:mm:ss with en-US formatting, and the status code is
                        // whatever the response holds at this point.
                        Imports.Npr(agentBuffer, pageName, userIP, Thread.CurrentThread.ManagedThreadId.ToString(), parentTxnGUID, threadObj.reqGUID, webPath, appName, threadObj.nodeStr, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("en-US").DateTimeFormat), DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("en-US").DateTimeFormat), request.Method, c.Response.StatusCode.ToString(), headerAttrs, cookieAttrs, usrAgent, flag);

                        // The transaction is closed only when the records carry an end marker.
                        // FinT fills a fresh buffer, and that text is written into the response
                        // body only when RUM is on, the text is longer than three characters and
                        // the response type contains text/html.
                        bool colDataEnd = CollectDataProc(agentBuffer.ToString());
                        if (colDataEnd == true)
                        {
                            if (threadObj.RumEnabled == true)
                            {
                                agentBuffer = new StringBuilder(StringBufferSize);
                            }
                            else
                            {
                                agentBuffer = new StringBuilder();
                            }

                            Imports.FinT(agentBuffer);
                            string rumScript = agentBuffer.ToString();
                            StringValues s = c.Response.Headers["Content-Type"];
                            if (s.ToString().IndexOf("text/html") != -1)
                            {
                                threadObj.isHtml = true;
                            }
                            if (threadObj.RumEnabled == true && rumScript.Length > 3 && threadObj.isHtml == true)
                            {
                                c.Response.WriteAsync(rumScript);
                            }
                            // Clears this thread's state so that the next request on it starts
                            // over.
                            ResetTObj();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Derives a short database name from a connection string; MDELog uses it when a connection
        /// reports a null DataSource. Null input gives "", and input matching no branch gives " ".
        /// The branches are tried in order and the first match wins.
        /// </summary>
        public static string GetDataSourceName(string sval)
        {
            string formdsn = " ";
            if (sval == null)
            {
                return "";
            }
            // Removing all whitespace turns "Data Source=" into "DataSource=", the form every
            // later search uses.
            sval = Regex.Replace(sval, @"\s", "");            

            // C:\a\b\c\Data.sqlite
            if (sval.IndexOf(":\\") != -1 && sval.IndexOf(".sqlite") != -1)
            {
                // Example: "Data Source=C:\a\b\Data.sqlite" becomes
                // "DataSource=C:\a\b\Data.sqlite" and yields "Data", the text between the last
                // backslash and the extension.
                formdsn = sval.Substring(0, sval.IndexOf(".sqlite"));
                formdsn = formdsn.Substring(formdsn.LastIndexOf("\\") + 1);                 
            }
            // C:\a\b\c\Data.db
            else if (sval.IndexOf(":\\") != -1 && sval.IndexOf(".db") != -1)
            {
                formdsn = sval.Substring(0, sval.IndexOf(".db"));
                formdsn = formdsn.Substring(formdsn.LastIndexOf("\\") + 1);                 
            }          
            // Data Source=:memory:
            else if (sval.IndexOf(":memory:") != -1 && sval.IndexOf(":memory:") == (sval.Length - 8))
            {
                // Matches only when ":memory:" ends the string, that is, when its eight characters
                // start at Length - 8.
                formdsn = ":memory:";
            }
            // Data Source=foo.db
            else if (sval.IndexOf(".db") != -1 && sval.IndexOf(".db") == (sval.Length - 3))
            {
                // The offset of 11 skips "DataSource=", so "DataSource=foo.db" gives "foo".
                sval = sval.Substring(sval.IndexOf("DataSource=") + 11);
                formdsn = sval.Substring(0, sval.IndexOf(".db"));
            }

            // Data Source=foo.db3
            else if (sval.IndexOf(".db3") != -1 && sval.IndexOf(".db3") == (sval.Length - 4))
            {
                // For "DataSource=foo.db3", ".db" sits one character before the end, so the branch
                // above fails; this one cuts at ".db" and gives "foo".
                sval = sval.Substring(sval.IndexOf("DataSource=") + 11);
                formdsn = sval.Substring(0, sval.IndexOf(".db"));
            }

            // Data Source=foo.sqlite
            else if (sval.IndexOf(".sqlite") != -1 && sval.IndexOf(".sqlite") == (sval.Length - 7))
            {
                // Takes the text after "DataSource=" up to the extension; "DataSource=foo.sqlite"
                // gives "foo".
                sval = sval.Substring(sval.IndexOf("DataSource=") + 11);
                formdsn = sval.Substring(0, sval.IndexOf(".sqlite"));
            }
            // Data Source=foo.sqlite3
            else if (sval.IndexOf(".sqlite3") != -1 && sval.IndexOf(".sqlite3") == (sval.Length - 8))
            {
                // ".sqlite" starts eight characters from the end of "foo.sqlite3", so the branch
                // above does not match; cutting at ".sqlite" again gives "foo".
                sval = sval.Substring(sval.IndexOf("DataSource=") + 11);
                formdsn = sval.Substring(0, sval.IndexOf(".sqlite"));
            }
            // Data Source=:memory:;Version=3;
            else if (sval.IndexOf("DataSource=:") != -1)
            {
                // Keeps everything after "DataSource=:" and drops the last character of what
                // remains.
                sval = sval.Substring(sval.IndexOf("DataSource=:") + 12);
                formdsn = sval.Substring(0, sval.Length - 1);
            }
            // Data Source=foo.db
            else if (sval.IndexOf("DataSource=") != -1 && sval.IndexOf(".db") != -1)
            {
                // Catches a ".db" name followed by more options. Example:
                // "DataSource=foo.db;Version=3" gives "foo".
                sval = sval.Substring(sval.IndexOf("DataSource=") + 11);
                formdsn = sval.Substring(0, sval.IndexOf(".db"));
            }
            return formdsn;
        }

        /// <summary>
        /// Database entry hook, capped by maxDBLimit through DbCallLimit. Over the cap it always
        /// raises isDBUnderLimit so that MDEELog can pair the exit. formdsn is sent as " " in both
        /// branches.
        /// </summary>
        public static void MDELog(object sqlobj, int flag)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                if (sqlobj != null)
                {
                    if ((tObj.DbCallLimit < tObj.maxDBLimit))
                    {
                        string formdsn = " ";
                        string sDBName = " ";
                        string dsnval = " ";
                        if (flag == DB_CONN_OPEN)
                        {
                            DbConnection sqlConn = (DbConnection)sqlobj;
                            if (sqlConn != null)
                            {
                                string sSqlRecord = " ";

                                // A connection with a null DataSource falls back to the name
                                // parsed from its connection string.
                                if (sqlConn.DataSource != null)
                                {
                                    dsnval = sqlConn.DataSource;
                                }
                                else
                                {
                                    dsnval = GetDataSourceName(sqlConn.ConnectionString);
                                }
                                if (sqlConn.Database != null)
                                {
                                    sDBName = sqlConn.Database;
                                }
                                if (sqlConn.ConnectionString != null)
                                {
                                    sSqlRecord = sqlConn.ConnectionString;
                                }
                                // For an open, the connection string itself is sent as the record
                                // text, with query type "1".
                                Imports.lac(1, formdsn, sSqlRecord, sDBName, dsnval, "1");
                            }
                        }
                        else
                        {
                            DbCommand sqlcmd = (DbCommand)sqlobj;
                            if (sqlcmd != null)
                            {
                                string SqlQueryType = "0";
                                string sqlCmdText = " ";
                                if (sqlcmd.CommandText != null)
                                {
                                    sqlCmdText = sqlcmd.CommandText;
                                }
                                // Stored procedures get query type "4" and their parameters in
                                // parentheses. Example: procedure GetUser with input @id 5 gives
                                // "GetUser(@id = 5 Direction-Input )". Other commands keep type
                                // "0" and get "; Parameters -" followed by name = value, lines.
                                if (sqlcmd.CommandType == CommandType.StoredProcedure)
                                {
                                    SqlQueryType = "4";
                                    if (sqlcmd.Parameters != null)
                                    {
                                        StringBuilder parameters = new StringBuilder();
                                        List<DbParameter> paramList = sqlcmd.Parameters.Cast<DbParameter>().ToList();
                                        if (paramList != null)
                                        {
                                            foreach (DbParameter param in paramList)
                                            {
                                                if (param != null)
                                                {
                                                    parameters.Append(string.Format("{0} = {1}" + " Direction-" + Convert.ToString(param.Direction) + " ", Convert.ToString(param.ParameterName), Convert.ToString(param.Value)));
                                                }
                                            }
                                        }
                                        sqlCmdText = sqlCmdText + "(" + Convert.ToString(parameters) + ")";
                                    }
                                }

                                else
                                {
                                    if (sqlcmd.Parameters != null)
                                    {
                                        StringBuilder parameters = new StringBuilder();
                                        List<DbParameter> paramList = sqlcmd.Parameters.Cast<DbParameter>().ToList();
                                        if (paramList != null)
                                        {
                                            foreach (DbParameter param in paramList)
                                            {
                                                if (param != null)
                                                {
                                                    parameters.Append(string.Format("{0} = {1}," + Environment.NewLine, Convert.ToString(param.ParameterName), Convert.ToString(param.Value)));
                                                }
                                            }
                                        }

                                        sqlCmdText = sqlCmdText + "; Parameters -" + Convert.ToString(parameters);
                                    }
                                }
                                // Database and DataSource come from the command's own connection.
                                if (sqlcmd.Connection.Database != null)
                                {
                                    sDBName = sqlcmd.Connection.Database;
                                }
                                if (sqlcmd.Connection.DataSource != null)
                                {
                                    dsnval = sqlcmd.Connection.DataSource;
                                }
                                Imports.lac(1, formdsn, sqlCmdText, sDBName, dsnval, SqlQueryType);
                            }
                        }
                        // Connection opens and commands count against the same cap.
                        tObj.DbCallLimit++;
                    }
                    else
                    {
                        tObj.isDBUnderLimit++;
                    }
                }
            }

        }

        /// <summary>
        /// Exit counterpart of MDELog. At 1 it sends an empty lac record whose first argument is 0;
        /// otherwise it consumes one suppressed entry by decrementing.
        /// </summary>
        public static void MDEELog(object sqlobj, int flag)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                if (tObj.isDBUnderLimit == 1)
                {
                    Imports.lac(0, "", "", "", "", "");
                }
                else
                {
                    tObj.isDBUnderLimit--;
                }
            }

        }

        //Process Methods

        internal static void ResetTObj()
        {
            // Acts only on this thread's own field. It deletes the dcmap data when stdc or stdc1
            // started it, clears the SetData slot, and nulls the field.
            if (threadObj != null)
            {
                if (threadObj.Dcinitialize == true)
                    dcmap.delete();
                CallContexts.SetData("StartTrac", null);
                threadObj = null;
            }
        }

        /// <summary>
        /// Reports an exception wrapped in ExceptionDispatchInfo at most once per state. ex is set
        /// to 1 before reporting, so later calls for the same request return at once.
        /// </summary>
        public static void Mer(object e)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                if (tObj.ex == 1)
                    return;


                tObj.ex = 1;
                if (e != null)
                {
                    ExceptionDispatchInfo dispatchInfo = (ExceptionDispatchInfo)e;
                    if (dispatchInfo != null)
                    {
                        string stackTrace = "";
                        string message = "";

                        if (dispatchInfo.SourceException != null)
                        {
                            // The inner exception's text comes first, and the outer text is
                            // appended with no separator. The last argument, "0", differs from the
                            // "1" that errP sends.
                            if (dispatchInfo.SourceException.InnerException != null)
                            {
                                stackTrace = dispatchInfo.SourceException.InnerException.StackTrace;
                                message = dispatchInfo.SourceException.InnerException.Message;

                            }
                            stackTrace += dispatchInfo.SourceException.StackTrace;
                            message += dispatchInfo.SourceException.Message;

                            Imports.Ned(dispatchInfo.SourceException.GetType().Name, message, stackTrace, tObj.reqGUID, "0");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports a plain Exception the same way as Mer, with no once-only guard. It then closes
        /// the transaction: ResetTObj and Imports.Mt run whenever state exists, even when e is
        /// null.
        /// </summary>
        public static void Meh(object e)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                if (e != null)
                {
                    Exception exception = (Exception)e;
                    if (exception != null)
                    {
                        string stackTrace = "";
                        string message = "";

                        if (exception.InnerException != null)
                        {
                            stackTrace = exception.InnerException.StackTrace;
                            message = exception.InnerException.Message;

                        }
                        stackTrace += exception.StackTrace;
                        message += exception.Message;

                        Imports.Ned(exception.GetType().Name, message, stackTrace, tObj.reqGUID, "0");
                    }
                }
                ResetTObj();
                Imports.Mt();

            }
        }

        /// <summary>
        /// Same text building as Meh, but the report goes to Imports.DbNed and the state stays in
        /// place.
        /// </summary>
        public static void MDBECk(object e)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                if (e != null)
                {
                    Exception exception = (Exception)e;
                    if (exception != null)
                    {
                        string stackTrace = "";
                        string message = "";

                        if (exception.InnerException != null)
                        {
                            stackTrace = exception.InnerException.StackTrace;
                            message = exception.InnerException.Message;

                        }
                        stackTrace += exception.StackTrace;
                        message += exception.Message;


                        Imports.DbNed(exception.GetType().Name, message, stackTrace, tObj.reqGUID);
                    }
                }
            }
        }

        /// <summary>
        /// Needs no request state. A null producer maps "Unknown" to pid, while a null Destination
        /// read by reflection sends nothing.
        /// </summary>
        public static void tbcpro(object proqname, int pid)
        {
            if (proqname != null)
            {
                string qname = Reflector.RefStringVal(proqname, "Destination");
                if (qname != null)
                {
                    Imports.MapQName(qname, pid);
                }
            }
            else
            {
                Imports.MapQName("Unknown", pid);
            }
        }

        public static void tbcons(object conqname, int cid)
        {
            if (conqname != null)
            {
                // The consumer's name is the object's own text.
                Imports.MapQName(conqname.ToString(), cid);
            }
            else
            {
                Imports.MapQName("Unknown", cid);
            }
        }

        /// <summary>
        /// Walks arg1 through Database, Server, Instance and Address by reflection to reach Host
        /// and Port. It sends them with arg1's FullName and arg2's text; nothing is sent unless
        /// both arguments are set.
        /// </summary>
        public static void mDBchk(object arg1, object arg2)
        {
            if (arg1 != null && arg2 != null)
            {
                string clrName = Reflector.RefStringVal(arg1, "FullName");
                var dbLevelVal = Reflector.RefObjVal(arg1, "Database");
                var serverVal = Reflector.RefObjVal(dbLevelVal, "Server");
                var dbIVal = Reflector.RefObjVal(serverVal, "Instance");
                var dbAVal = Reflector.RefObjVal(dbIVal, "Address");
                string hostVal = Reflector.RefStringVal(dbAVal, "Host");
                string portVal = Reflector.RefStringVal(dbAVal, "Port");
                Imports.MDBCall(clrName, hostVal, portVal, arg2.ToString());
            }
        }

        [System.Security.SecuritySafeCritical]
        public static void QTsk(int qid, object msqobj)
        {
            // Only id 313 is handled. All configured LDAP servers are joined with " | "; a directory
            // with no servers, as for the default server, is reported as " ".
            if (qid == 313)
            {
                if (msqobj != null)
                {
                    LdapConnection ldapCon = (LdapConnection)msqobj;
                    if (ldapCon != null)
                    {
                        LdapDirectoryIdentifier DirObj = (LdapDirectoryIdentifier)ldapCon.Directory;
                        if (DirObj != null)
                        {
                            // Example: servers "a" and "b" give "a | b". The loop starts at index
                            // 1 because FirstOrDefault has already taken the first server.
                            string servers = DirObj.Servers.FirstOrDefault();
                            for (int j = 1; j < DirObj.Servers.Count(); j++)
                            {
                                servers += " | " + DirObj.Servers[j];
                            }
                            if (servers == null)
                                servers = " ";
                            Imports.mLServer(servers);
                        }
                    }
                }
            }
        }

        [System.Security.SecuritySafeCritical]
        public static void msqAlp(int qid, object msqobj)
        {
            // qid 314 counts a task under the current state and stores its Id with that number.
            // 315 reports a task Id with local and UTC times and installs fresh state on this
            // thread. 316 calls FinTaskExec and clears the state.
            if (qid == 314)
            {
                // Retrieve the thread Specific Object
                ThreadSpecific tObj = FetchThreadObj();
                if (tObj != null)
                {
                    // Work with no incoming request still gets "-" for both GUID and node before
                    // its task is stored.
                    if (tObj.reqGUID == null)
                    {
                        tObj.reqGUID = "-"; tObj.nodeStr = "-";
                    }
                    string taskId = Reflector.RefStringVal(msqobj, "Id");
                    int taskNumber;
                    // Tasks can be scheduled from several threads that share this state, so the
                    // increment and the read happen together under locktaskObj, and each task gets
                    // its own number.
                    lock (tObj.locktaskObj)
                    {
                        tObj.taskCount++;
                        taskNumber = tObj.taskCount;
                    }
                    Imports.StoreTaskGUID(taskId, taskNumber);
                }
            }
            else if (qid == 315)
            {
                // Create the Thread Specific Object and store it in CallContext so that it could be stored for each thread.
                ThreadSpecific tObj = new ThreadSpecific();

                // Save the thread specific data to an ID retrievable by any .NET application running on this thread
                string taskId = Reflector.RefStringVal(msqobj, "Id");
                // Times use the same dd/MM/yyyy HH:mm:ss en-US form as CMpr.
                Imports.ServeTaskGUID(taskId, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("en-US").DateTimeFormat), DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("en-US").DateTimeFormat));

                // The new object goes into threadObj, as in CMpr, so that 316 clears it, and into
                // the call contexts.
                threadObj = tObj;
                CallContexts.SetData("StartTrac", tObj);
                CallContexts.LogicalSetData("StartTrac", tObj);
            }
            else if (qid == 316)
            {
                Imports.FinTaskExec();
                ResetTObj();
            }
        }

        public static void azQ(int qType, object currObj)
        {
            object locobj = Reflector.RefObjVal(currObj, "Uri");
            string secLoc = "https://";
            string qname = "";
            int startIndex;
            if (locobj != null)
            {
                qname = locobj.ToString();
                if (qname.Contains("https://"))
                {
                    startIndex = qname.IndexOf(secLoc, 0) + secLoc.Length;
                    qname = qname.Substring(startIndex);
                }
                Imports.MapQName(qname, qType);
            }
            else
            {
                object stobj = Reflector.RefObjVal(currObj, "StorageUri");
                if (stobj != null)
                {
                    qname = stobj.ToString();
                    if (qname.Contains("https://"))
                    {
                        startIndex = qname.IndexOf(secLoc, 0) + secLoc.Length;
                        qname = qname.Substring(startIndex);
                    }
                    Imports.MapQName(qname, qType);
                }
            }
        }

        public static void rbbtq(string qname, string routingKey = "", int qid = 0)
        {
            // An empty name falls back to the routing key, then to "unknown". Only "" is replaced,
            // so a null qname is passed on as it is.
            if (qname == "")
            {
                if (routingKey != "")
                {
                    qname = routingKey;
                }
                else
                {
                    qname = "unknown";
                }
            }
            Imports.MapQName(qname, qid);
        }

        public static void rbtqC(string qname, int qid)
        {
            // An empty name is mapped as "unknown".
            if (qname == "")
            {
                qname = "unknown";
            }
            Imports.MapQName(qname, qid);
        }

        public static void actq(object obj, int ProdOrCons)
        {
            // A null object is mapped under the name " ".
            string queueName = " ";
            if (obj != null)
            {
                queueName = obj.ToString();
            }
            Imports.MapQName(queueName, ProdOrCons);
        }

        /// <summary>
        /// Sends the status code of an HttpWebResponse as text. Without a response object, the code
        /// defaults to 502.
        /// </summary>
        public static void MsHRest(object httpReqObj)
        {
            // Retrieve the thread Specific Object
            if (FetchThreadObj() != null)
            {
                int code = 502;
                if (httpReqObj != null)
                {
                    HttpWebResponse Resp = (HttpWebResponse)httpReqObj;
                    if (Resp != null)
                    {
                        code = (int)Resp.StatusCode;
                    }
                }
                Imports.TagResHTExit(code.ToString());
            }
        }




        public static void MsHRes(object httpReqObj)
        {
            // Retrieve the thread Specific Object
            if (FetchThreadObj() != null)
            {
                // Sends the method of an HttpRequestMessage, such as "GET", through the same
                // TagResHTExit call; nothing is sent without a message.
                if (httpReqObj != null)
                {
                    Imports.TagResHTExit(((HttpRequestMessage)httpReqObj).Method.ToString());
                }
            }
        }

        public static void Mhct(object httpReqObj)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                string addr = " ";
                string node;
                // Outgoing calls can run on several threads of the same request, so the node is
                // taken and the counter raised under the lock to keep the child nodes unique.
                lock (tObj.locknodcntObj)
                {
                    // For a root request, nodeStr "1" and nodeCount 1 give "1.1" for the first
                    // call and "1.2" for the next. The number is taken even when no request object
                    // is given.
                    node = tObj.TempWSNode = tObj.nodeStr + "." + tObj.nodeCount.ToString();
                    tObj.nodeCount++;
                }

                if (httpReqObj != null)
                {
                    HttpWebRequest Req = (HttpWebRequest)httpReqObj;

                    if (Req != null)
                    {
                        if (Req.RequestUri != null && Req.RequestUri.AbsoluteUri != null)
                        {
                            addr = Req.RequestUri.AbsoluteUri;
                        }
                        // The called service's CMpr, with flag 1, splits this GUID#~#node value to
                        // become a child of this node.
                        Req.Headers["eG-GUID"] = tObj.reqGUID + "#~#" + node;
                    }
                }
                // Reported with the fixed label "HTTP" where Mhsct sends a port.
                Imports.Necd(addr, "HTTP", node , "");
            }
        }

        public static void Mhsct(object httpReqObj)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                string addr = " ";
                string port = " ";
                string node;
                // Shares the node counter and lock with Mhct, so both kinds of outgoing call get
                // distinct child numbers.
                lock (tObj.locknodcntObj)
                {
                    node = tObj.TempWSNode = tObj.nodeStr + "." + tObj.nodeCount.ToString();
                    tObj.nodeCount++;
                }

                if (httpReqObj != null)
                {

                    HttpRequestMessage Req = (HttpRequestMessage)httpReqObj;
                    if (Req != null && Req.RequestUri != null)
                    {
                        if (Req.RequestUri.AbsoluteUri != null)
                        {
                            addr = Req.RequestUri.AbsoluteUri;
                        }

                        if (Req.RequestUri.Port.ToString() != null)
                        {
                            // The URI's port, such as "443", is sent where Mhct sends "HTTP".
                            port = Req.RequestUri.Port.ToString();
                        }
                    }
                    // The called service reads this header the same way it reads the one Mhct
                    // sets.
                    Req.Headers.Add("eG-GUID", tObj.reqGUID + "#~#" + node);
                }

                Imports.Necd(addr, port, node , "");
            }
        }

        public static void colBC(long temp, int fType, ulong funcid)
        {
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                // Values are sent only after CMpr has recorded a site name other than " ".
                if (tObj.SiteName != null && tObj.SiteName != " ")
                {
                    Imports.DcCalRec(temp.ToString(), tObj.SiteName, (UIntPtr)funcid, fType);
                }
            }
        }

        public static void colBC(string temp, int fType, ulong funcid)
        {
            // String overload of colBC; a null value is ignored.
            if (temp != null)
            {
                ThreadSpecific tObj = FetchThreadObj();
                if (tObj != null)
                {
                    if (tObj.SiteName != null && tObj.SiteName != " ")
                    {
                        Imports.DcCalRec(temp, tObj.SiteName, (UIntPtr)funcid, fType);
                    }
                }
            }
        }

        public static void stdc(string key, object va)
        {
            ThreadSpecific tObj = FetchThreadObj();
            try
            {
                // Decodes va as UTF-8 bytes and stores it under key. dcmap is started on the first
                // use for each state, read back by ReportRecords with dcMethod 1, and deleted by
                // ResetTObj. A va that is not a byte[] throws inside the try and is dropped.
                if (key != null && va != null)
                {
                    // Retrieve the thread Specific Object
                    if (tObj != null)
                    {
                        if (!tObj.Dcinitialize)
                        {
                            tObj.Dcinitialize = true;
                            dcmap.initialize();
                        }
                        string values = System.Text.Encoding.UTF8.GetString((byte[])va);
                        dcmap.SetData(key, values);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void stdc1(string key, int va)
        {
            ThreadSpecific tObj = FetchThreadObj();
            try
            {
                // Integer version of stdc; the number is stored as its decimal text.
                if (key != null)
                {
                    // Retrieve the thread Specific Object
                    if (tObj != null)
                    {
                        if (!tObj.Dcinitialize)
                        {
                            tObj.Dcinitialize = true;
                            dcmap.initialize();
                        }
                        dcmap.SetData(key, va.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        //Main Err print function
        public static void errP(string ex, object e, ThreadSpecific hObj)
        {
            // The message is ex, then the inner message, then the outer message, joined by single
            // spaces. Example: "Failed", "timeout" and "wrapped" give "Failed timeout wrapped".
            // The inner stack trace comes before the outer one. hObj is dereferenced, and every
            // caller here passes state it has already checked.
            if (e != null)
            {
                Exception exception = (Exception)e;
                String stackTrc = "";
                String simpMsg = ex;
                if (exception.InnerException != null)
                {
                    stackTrc = exception.InnerException.StackTrace;
                    simpMsg = simpMsg + " " + exception.InnerException.Message;

                }
                stackTrc += exception.StackTrace;
                simpMsg = simpMsg + " " + exception.Message;

                Imports.Ned(exception.GetType().Name, simpMsg, stackTrc, hObj.reqGUID , "1");
            }
            else
            {
                // With no exception, only the message is sent, with an empty type name and an
                // empty trace.
                Imports.Ned("", ex, "", hObj.reqGUID , "1");
            }
        }

        // For Logger
        public static void lNEve(object obj1)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                if (obj1 != null)
                {
                    // Logs the message text with no exception.
                    errP(obj1.ToString(), null, tObj);
                }
            }
        }

        public static void lNEveEx(object obj1, object ex2)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                // Needs both a message and an exception; if either is missing nothing is logged,
                // unlike nlogfunex.
                if (obj1 != null && ex2 != null)
                {
                    errP(obj1.ToString(), ex2, tObj);
                }
            }
        }

        // For NLogger
        public static void nlogfun(object obj1)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                if (obj1 != null)
                {
                    // Same as lNEve: the message is logged alone.
                    errP(obj1.ToString(), null, tObj);
                }

            }
        }

        public static void nlogfunex(object obj1, object ex2)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                // Handles each null combination: message alone, message with exception, or
                // exception alone with " " as the message.
                if (obj1 != null)
                {
                    if (ex2 != null)
                    {
                        errP(obj1.ToString(), ex2, tObj);
                    }
                    else
                    {
                        errP(obj1.ToString(), null, tObj);
                    }
                }
                else
                {
                    if (ex2 != null)
                    {
                        errP(" ", ex2, tObj);
                    }
                }
            }
        }

        public static void nlogfunexs(object obj1, object ex2)
        {
            // Retrieve the thread Specific Object
            ThreadSpecific tObj = FetchThreadObj();
            if (tObj != null)
            {
                // The roles are swapped compared with nlogfunex. obj1 is cast to Exception, and
                // ex2's text becomes the message.
                if (obj1 != null)
                {
                    if (ex2 != null)
                    {
                        errP(ex2.ToString(), obj1, tObj);
                    }
                    else
                    {
                        errP(" ", obj1, tObj);

                    }
                }
                else
                {
                    if (ex2 != null)
                    {
                        errP(ex2.ToString(), null, tObj);
                    }
                }
            }
        }

        // For Event Viewer
        public static void winEvtLog(object obj1, int ex2)
        {
            // Only ex2 equal to 1 is reported, as a message without an exception.
            if (ex2 == 1)
            {
                // Retrieve the thread Specific Object
                ThreadSpecific tObj = FetchThreadObj();
                if (tObj != null)
                {
                    if (obj1 != null)
                    {
                        errP(obj1.ToString(), null, tObj);
                    }
                }
            }
        }
    }
}
