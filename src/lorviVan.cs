/*
 * Declares the native entry points of the lorviVan library, plus the managed state the agent keeps
 * beside them. INIFile finds the install root from CORECLR_PROFILER_PATH and reads stack depths
 * and feature flags from two INI files. Reflector reads public properties by name. sites and dcmap
 * each hold one process-wide value. ThreadSpecific copies its limits and flags from
 * INIFile.Instance, so building the first one can be what triggers the INI reads.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace telvoNia {
	[Serializable]
	public class Imports {
		/// <summary>
		/// UIntPtr, and nint in lac, are pointer-sized, so these arguments are 64 bits wide in a
		/// 64-bit process and 32 bits in a 32-bit one.
		/// </summary>
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void nef(UIntPtr functionID, UIntPtr fType);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void neef(UIntPtr functionID);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void lac(nint flag,
			[MarshalAs(UnmanagedType.LPWStr)] string connectStr,
			[MarshalAs(UnmanagedType.LPWStr)] string commandStr,
			[MarshalAs(UnmanagedType.LPWStr)] string dbName,
			[MarshalAs(UnmanagedType.LPWStr)] string dbSource,
			[MarshalAs(UnmanagedType.LPWStr)] string queryType);
		/// <summary>
		/// The StringBuilder is the only way data comes back. The marshaller gives native code a
		/// buffer of the builder's Capacity and copies text back up to the first NUL, so the caller
		/// must size it first. It has no MarshalAs, so it takes the DllImport default CharSet,
		/// Ansi, unlike the UTF-16 strings beside it.
		/// </summary>
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void Npr(
			StringBuilder buffer,
			[MarshalAs(UnmanagedType.LPWStr)] string pageName,
			[MarshalAs(UnmanagedType.LPWStr)] string userIP,
			[MarshalAs(UnmanagedType.LPWStr)] string threadID,
			[MarshalAs(UnmanagedType.LPWStr)] string sessionID,
			[MarshalAs(UnmanagedType.LPWStr)] string reqID,
			[MarshalAs(UnmanagedType.LPWStr)] string siteID,
			[MarshalAs(UnmanagedType.LPWStr)] string siteName,
			[MarshalAs(UnmanagedType.LPWStr)] string nodeOrder,
			[MarshalAs(UnmanagedType.LPWStr)] string dateTime,
			[MarshalAs(UnmanagedType.LPWStr)] string utcdateTime,
			[MarshalAs(UnmanagedType.LPWStr)] string rType,
			[MarshalAs(UnmanagedType.LPWStr)] string rCode,
			[MarshalAs(UnmanagedType.LPWStr)] string headStr,
			[MarshalAs(UnmanagedType.LPWStr)] string cookStr,
			[MarshalAs(UnmanagedType.LPWStr)] string userAgent,
			int flag);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void Mt();
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void DbNed(
			[MarshalAs(UnmanagedType.LPWStr)] string errName,
			[MarshalAs(UnmanagedType.LPWStr)] string errorDesc,
			[MarshalAs(UnmanagedType.LPWStr)] string stackTrace,
			[MarshalAs(UnmanagedType.LPWStr)] string rID);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void Ned(
			[MarshalAs(UnmanagedType.LPWStr)] string errName,
			[MarshalAs(UnmanagedType.LPWStr)] string errorDesc,
			[MarshalAs(UnmanagedType.LPWStr)] string stackTrace,
			[MarshalAs(UnmanagedType.LPWStr)] string rID,
			[MarshalAs(UnmanagedType.LPWStr)] string islog4net);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void Necd(
			[MarshalAs(UnmanagedType.LPWStr)] string Url,
			[MarshalAs(UnmanagedType.LPWStr)] string Port,
			[MarshalAs(UnmanagedType.LPWStr)] string nodeStr,
			[MarshalAs(UnmanagedType.LPWStr)] string TempWSNode);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void MapQName(
			[MarshalAs(UnmanagedType.LPWStr)] string QName,
			int Qid);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void mLServer(
			[MarshalAs(UnmanagedType.LPWStr)] string lServer);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void TagResHTExit(
			[MarshalAs(UnmanagedType.LPWStr)] string StatusCode);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void MDBCall(
			[MarshalAs(UnmanagedType.LPWStr)] string dbName,
			[MarshalAs(UnmanagedType.LPWStr)] string host,
			[MarshalAs(UnmanagedType.LPWStr)] string port,
			[MarshalAs(UnmanagedType.LPWStr)] string cmd
		);
		/// <summary>
		/// Follows the same buffer rules as Npr: the caller sets the capacity, and the text is
		/// marshaled as Ansi by default.
		/// </summary>
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void FinT(
			StringBuilder retBuffer
		);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void DcCalRec(
			[MarshalAs(UnmanagedType.LPWStr)] string StatusCode,
			[MarshalAs(UnmanagedType.LPWStr)] string siteN,
			UIntPtr funcId,
			int fType);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void DCStat(
			[MarshalAs(UnmanagedType.LPWStr)] string dcValue,
			int dcType
			);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void StoreTaskGUID(
			[MarshalAs(UnmanagedType.LPWStr)] string taskID,
			int taskno
		);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void ServeTaskGUID(
			[MarshalAs(UnmanagedType.LPWStr)] string taskID,
			[MarshalAs(UnmanagedType.LPWStr)] string dateStr,
			[MarshalAs(UnmanagedType.LPWStr)] string utcdateStr);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void FinTaskExec();
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void Tpr(
			[MarshalAs(UnmanagedType.LPWStr)] string dateStr,
			[MarshalAs(UnmanagedType.LPWStr)] string utcdateStr,
			int flag,
			[MarshalAs(UnmanagedType.LPWStr)] string rGUID,
			[MarshalAs(UnmanagedType.LPWStr)] string nodeStr,
			[MarshalAs(UnmanagedType.LPWStr)] string siteName,
			[MarshalAs(UnmanagedType.LPWStr)] string appName,
			[MarshalAs(UnmanagedType.LPWStr)] string rawURL
			);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void NTagThread(
			[MarshalAs(UnmanagedType.LPWStr)] string rGUID,
			[MarshalAs(UnmanagedType.LPWStr)] string nodeStr,
			[MarshalAs(UnmanagedType.LPWStr)] string siteName,
			[MarshalAs(UnmanagedType.LPWStr)] string appName,
			[MarshalAs(UnmanagedType.LPWStr)] string rawURL
			
		);
		[DllImport("lorviVan", CallingConvention = CallingConvention.Cdecl)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		public static extern void TStart(
			[MarshalAs(UnmanagedType.LPWStr)] string tCount);

	}

	[Serializable]
	class Reflector {
		/// <summary>
		/// GetProperty returns null when no public property has this name, so a missing name throws
		/// NullReferenceException here instead of returning null as the two methods below do.
		/// </summary>
		internal static object GetReqObject(object contxtObj, string objName) {
			return contxtObj.GetType().GetProperty(objName).GetValue(contxtObj, null);
		}
		/// <summary>
		/// Returns the first public instance property whose name matches under string.Compare,
		/// which is case-sensitive, so "Path" does not match "path". No match gives null, the same
		/// result as a property whose value is null.
		/// </summary>
		internal static object RefObjVal(object obj, string name) {
			PropertyInfo[] properties = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo property in properties) {
				if (property != null && string.Compare(property.Name, name) == 0) {
					return property.GetValue(obj, null);
				}
			}
			return null;
		}
		/// <summary>
		/// Uses the same lookup as RefObjVal but converts the value with ToString, so an int
		/// property holding 404 gives "404".
		/// </summary>
		internal static string RefStringVal(object obj, string name) {
			PropertyInfo[] properties = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo property in properties) {
				if (property != null && string.Compare(property.Name, name) == 0) {
					// A null value gives null, as a missing property does.
					return property.GetValue(obj, null)?.ToString();
				}
			}
			return null;
		}		
	}
	[Serializable]
	internal sealed class INIFile {
		private static readonly INIFile instance = new INIFile();
		private bool isDataCollectorEnabled;
		private bool isRumEnabled;
		private bool isSelfLogEnabled;
		private readonly string agentInstallDir = string.Empty;
		private string dotNetCoreServerIniPath = "agent/config/selraBexServer.ini";
		private string dotNetCoreBTMIniPath = "agent/config/selraBexBTM.ini";
		private string dotNetCoreBTMLogPath = string.Empty;
		private int methodStackDepth = 500;
		private int dbStackDepth = 500;
		/// <summary>
		/// 5242880 is 5 × 1024 × 1024. Neither this nor the rolling file count is read from the INI
		/// files.
		/// </summary>
		private int maxLogFileSizeBytes = 5242880;
		private int maxRollingLogFilesCount = 5;

		/// <summary>
		/// Both INI paths are appended to a root that keeps its trailing slash, so "/opt/agent/"
		/// gives "/opt/agent/agent/config/selraBexServer.ini". Each read swallows its own errors,
		/// so a missing file leaves only its own settings at their defaults.
		/// </summary>
		private INIFile() {
			agentInstallDir = GetAgentHomeDir();
			if (!string.IsNullOrEmpty(agentInstallDir)) {
				dotNetCoreBTMLogPath = agentInstallDir + "/agent/logs/NetCoreProfLogs/";

				string filePath = agentInstallDir + dotNetCoreServerIniPath;
				ReadStackDepths(filePath);
				filePath = agentInstallDir + dotNetCoreBTMIniPath;
				ReadEnabledFeatures(filePath);
			}
		}

        internal static INIFile Instance {
			get {
				return instance;
			}
		}

		internal bool IsSelfLogEnabled {
			get { return isSelfLogEnabled; }
		}

		internal string LogPath {
			get { return dotNetCoreBTMLogPath; }
		}

		internal int MaxLogFileSizeBytes {
			get { return maxLogFileSizeBytes; }
		}

		internal int MaxRollingLogFiles {
			get { return maxRollingLogFilesCount; }
		}

		internal int MethodStackDepth {
			get { return methodStackDepth; }
		}

		internal int DBStackDepth {
			get { return dbStackDepth; }
		}

		internal bool DcEnabled {
			get { return isDataCollectorEnabled; }
		}

		internal bool RUMEnabled {
			get { return isRumEnabled; }
		}

		/// <summary>
		/// Any exception is swallowed and an empty string is returned, which makes the constructor
		/// skip both INI reads.
		/// </summary>
		private static string GetAgentHomeDir() {
			string retValue = string.Empty;
			try {
				// Only the CentOS and Ubuntu layouts are matched; the root is everything before
				// "lib/", so it keeps its trailing slash. For example
				// "/opt/agent/lib/NetCoreBTM/Ubuntu/lorviVan.so" gives "/opt/agent/".
				string profilerPath = Environment.GetEnvironmentVariable("CORECLR_PROFILER_PATH");
				if (profilerPath != null) {
					int distFolderIndex = profilerPath.IndexOf("lib/NetCoreBTM/CentOS/lorviVan.so");
					if (distFolderIndex != -1) {
						retValue = profilerPath.Substring(0, distFolderIndex);
					} else {
						distFolderIndex = profilerPath.IndexOf("lib/NetCoreBTM/Ubuntu/lorviVan.so");
						if (distFolderIndex != -1) {
							retValue = profilerPath.Substring(0, distFolderIndex);
						}
					}
				}
			} catch {
			}
			return retValue;
		}

		/// <summary>
		/// A line is judged by its text before any '='. "[Shop_DC]" turns on the data collector and
		/// "[Shop_RUMSite]" turns on RUM, and any section with either ending counts. The scan stops
		/// on the line after both flags are set. Because ReadAllLines fails before the loop starts,
		/// an unreadable file leaves both flags false.
		/// </summary>
		private void ReadEnabledFeatures(string filePath) {
			try {
				if (!string.IsNullOrEmpty(filePath)) {
					string[] lines = System.IO.File.ReadAllLines(filePath);
					foreach (string line in lines) {
						string[] pair = line.Split('=');
						if (isDataCollectorEnabled == true && isRumEnabled == true) {
							break;
						}
						if (pair[0].EndsWith("_DC]")) {
							isDataCollectorEnabled = true;
							continue;
						}
						else if (pair[0].EndsWith("_RUMSite]")) {
							isRumEnabled = true;
						}

					}
				}
			} catch (Exception) {
			}


		}

		/// <summary>
		/// A key must equal the text before the first '=' exactly, with no spaces, and its value is
		/// the next piece. When int.TryParse fails it writes 0 into the field, and the ternary then
		/// restores 500. So "METHOD_STACK_DEPTH=300" gives 300 and "METHOD_STACK_DEPTH=abc" gives
		/// 500. A later line with the same key overrides an earlier one. An exception, such as a
		/// bare key with no '=', ends the scan but keeps the values already read.
		/// </summary>
		private void ReadStackDepths(string filePath) {
			try {
				if (!string.IsNullOrEmpty(filePath)) {
					string[] lines = System.IO.File.ReadAllLines(filePath);
					foreach (string line in lines) {
						string[] pair = line.Split('=');
						if (pair[0] == "METHOD_STACK_DEPTH") {
							methodStackDepth = int.TryParse(pair[1], out methodStackDepth) ? methodStackDepth : 500;
						}
						else if (pair[0] == "DB_STACK_DEPTH") {
							dbStackDepth = int.TryParse(pair[1], out dbStackDepth) ? dbStackDepth : 500;
						}
					}
				}
			} catch(Exception) {
			}
		}
	}
	[Serializable]
	public static class sites {
		private static string siteName = string.Empty;
		public static void setsitename(string sname) {
			siteName = sname;
		}
		public static string getsites() {
			return siteName;
		}
	}
	[Serializable]
	public static class dcmap {
		private static System.Collections.Generic.Dictionary<string, string> intMap;
		public static void initialize() {
			intMap = new System.Collections.Generic.Dictionary<string, string>();
		}
		/// <summary>
		/// Null names, null values and names already present are ignored, so the first value stored
		/// wins. SetData("a","1") followed by SetData("a","2") leaves "1".
		/// </summary>
		public static void SetData(string name, string data) {
			if (name != null && data != null && intMap != null && !intMap.ContainsKey(name)) {
				try {
					intMap.Add(name, data);
				} catch {
				}
			}
		}
		public static string GetData(string name) {
			if (name != null && intMap != null && intMap.ContainsKey(name)) {
				string data;
				intMap.TryGetValue(name, out data);
				if (data != null) {
					return data;
				}
			}
			return null;
		}
		/// <summary>
		/// After this call, initialize must run again before SetData can store anything.
		/// </summary>
		public static void delete() {
			if (intMap != null) {
				if (intMap.Count != 0) {
					intMap.Clear();
				}
				intMap = null;
			}
		}
	}
	[Serializable]
	public class ThreadSpecific {
		public int funcLimit;
		public int DbCallLimit;
		public int isFuncUnderLimit;
		public int isDBUnderLimit;
		public int isCutFuncUnderLimit;
		public int maxFuncLimit;
		public int maxDBLimit;
		public int cutFuncLimit;
		public int nodeCount;
		public string reqGUID;
		public string TempWSNode;
		public string nodeStr;
		public int ex;
		public string SiteName;
		public bool DcEnabled;
		public bool RumEnabled;
		public bool Dcinitialize;
		public bool isHtml;

		public int taskCount;
		public long tStarted;
		public object lockObj;
		public object locktaskObj;
		public object locknodcntObj;
		public long tCount;
		public string rawURL;
		public string apname;
		public string remoteHost;
		public ThreadSpecific() {
			funcLimit = 0;
			DbCallLimit = 0;
			isFuncUnderLimit = 1;
			isDBUnderLimit = 1;
			isCutFuncUnderLimit = 1;
			// Reading INIFile.Instance runs INIFile's static initializer if it has not yet run, so
			// the first ThreadSpecific can be what reads the INI files.
			maxFuncLimit = INIFile.Instance.MethodStackDepth;
			maxDBLimit = INIFile.Instance.DBStackDepth;
			cutFuncLimit = 0;
			nodeCount = 0;
			reqGUID = null;
			TempWSNode = null;
			nodeStr = null;
			ex = 0;
			SiteName = null;
			DcEnabled = INIFile.Instance.DcEnabled;
			RumEnabled = INIFile.Instance.RUMEnabled;
			Dcinitialize = false;
			isHtml = false;
			taskCount = 0;
			lockObj = new object();
			locktaskObj = new object();
			locknodcntObj = new object();
			tStarted = 0;
			tCount = 0;
		}
	}
}
