/*
 * Gives an addin running inside the host process helpers to read settings from an XML document,
 * follow the host's startup, shutdown and session events, and handle strings, bytes, files, the
 * registry and windows. KWXMLParser matches "setting" elements by key path and value name.
 * KioWareAddin subscribes to the host Events as soon as it is built and reads its name and build
 * info by reflection. At startup it logs, opens its registry key and forwards each event to
 * delegates the caller set beforehand. Util and NativeCode are static helpers, and KioWareAddin
 * uses Util for session ids and registry reads.
 */
using System;
using System.Net;
using System.Xml;
using Kioware;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace KWAddinUtilLib {
	/// <summary>
	/// Holds one matched setting; the indexer stores ValueType lowercased, and KeyPath, ValueName
	/// and Value are null when their child element is missing.
	/// </summary>
	public class KWXMLEntry {
		public string KeyPath;
		public string ValueName;
		public string ValueType;
		public string Value;
	}



	public class KWXMLParser {
		XmlDocument _xml;

		public KWXMLParser(XmlDocument xdoc) {
			_xml = xdoc;
		}

		/// <summary>
		/// Downloads the text with WebClient and parses it with XmlResolver set to null, so DTD and
		/// external references are not fetched; any download or parse exception propagates out of
		/// the constructor.
		/// </summary>
		public KWXMLParser(string XMLUrl) {
			string s = null;
			try {
				using(WebClient wc = new WebClient()) {
					s = wc.DownloadString(XMLUrl);
				}
				XmlDocument xml = new XmlDocument();
				xml.XmlResolver = null;
				xml.LoadXml(s);
				_xml = xml;
			}
			finally {
				s = null;
			}
		}

		/// <summary>
		/// Scans every "setting" element in document order and returns the first whose key-path and
		/// value-name text both match case-insensitively, so later duplicates are ignored; for
		/// example KeyPath "General" matches &lt;key-path&gt;general&lt;/key-path&gt;. Returns null
		/// when nothing matches.
		/// </summary>
		public KWXMLEntry this[string KeyPath, string ValueName] {
			get {
				foreach(XmlElement elem in _xml.DocumentElement.GetElementsByTagName("setting")) {

					XmlElement kpElem = elem["key-path"];
					String kp = GetXmlElementValueFromElement(kpElem);
					if(string.Compare(kp, KeyPath, true) == 0) {

						XmlElement vnElem = elem["value-name"];
						string vn = GetXmlElementValueFromElement(vnElem);
						if(string.Compare(vn, ValueName, true) == 0) {
							XmlElement vtElem = elem["value-type"];
							string vt = GetXmlElementValueFromElement(vtElem).ToLower();

							XmlElement vElem = elem["value"];
							string v = GetXmlElementValueFromElement(vElem);

							KWXMLEntry entry = new KWXMLEntry();
							entry.KeyPath = kp;
							entry.ValueName = vn;
							entry.ValueType = vt;
							entry.Value = v;
							return entry;
						}
					}
				}
				return null;
			}
		}

		/// <summary>
		/// InnerText joins all descendant text; a missing element gives null, which string.Compare
		/// treats as equal only to another null.
		/// </summary>
		static string GetXmlElementValueFromElement(XmlElement xmlElement) {
			if(xmlElement != null) {
				return xmlElement.InnerText;
			}
			return null;
		}

		/// <summary>
		/// Returns DefaultValue both when no setting matches and when the match has no value
		/// element; an empty value element yields "" rather than the default.
		/// </summary>
		public string GetValue(string KeyPath, string ValueName, string DefaultValue) {
			KWXMLEntry elem = this[KeyPath, ValueName];
			if(elem == null) {
				return DefaultValue; 
			}
			if(elem.Value == null) {
				return DefaultValue;
			}
			return elem.Value;
		}
	}



	public class KioWareAddin {

		public string name;
		public Microsoft.Win32.RegistryKey regKey;
		/// <summary>
		/// Set true on host startup and false on shutdown; volatile so IsRunning sees the change
		/// from other threads without a lock.
		/// </summary>
		volatile bool _running;
		public volatile string svnRev, buildTime;
		/// <summary>
		/// Non-null only when reflection in the constructor threw; it is reported through Err when
		/// the host starts, not at construction.
		/// </summary>
		string _initErr;

		OnStartupDelegate _kwStartup;
		OnShutdownDelegate _kwShutdown;
		OnStartSessionDelegate _kwStartSess;
		OnEndSessionDelegate _kwEndSess;

		/// <summary>
		/// Empty means no session, which is what IsSessionActive tests; every read and write goes
		/// through _sessionLock.
		/// </summary>
		string _sessionId = string.Empty;
		readonly object _sessionLock = new object();

		/// <summary>
		/// Both public constructors chain here, so every instance hooks all four host events until
		/// OnShutdown removes them.
		/// </summary>
		KioWareAddin() {
			Events.OnStartupEvent += OnStartup;
			Events.OnShutdownEvent += OnShutdown;
			Events.OnStartSessionEvent += OnStartSession;
			Events.OnEndSessionEvent += OnEndSession;
		}

		[Obsolete]
		public KioWareAddin(string addinName) : this() {
			name = addinName;
			svnRev = buildTime = null;
		}

		/// <summary>
		/// Takes the name from AddinNameAttribute on the type's parameterless constructor; if there
		/// is none, the lookup throws and is swallowed, and ToString's full type name is used. It
		/// then scans every type named SVNINFO in the assembly, in any namespace, for public static
		/// string fields BuildTime and RevisionString. Any other failure is stored in _initErr
		/// rather than thrown.
		/// </summary>
		public KioWareAddin(Type addin) : this() {
			try {
				AddinNameAttribute nameAttrib = null;
				try {
					ConstructorInfo consInfo = addin.GetConstructor(Type.EmptyTypes);
					nameAttrib = Attribute.GetCustomAttribute(consInfo, typeof(AddinNameAttribute)) as AddinNameAttribute;
				}
				catch(Exception) {}
				if(nameAttrib != null) {
					name = nameAttrib.Name;
				}
				else {
					name = addin.ToString();
				}

				Type[] classTypes = null;
				try {
					classTypes = addin.Assembly.GetTypes();
				}
				catch(ReflectionTypeLoadException e) {
					if(e.Types == null) {
						throw e;
					}
					else {
						classTypes = e.Types;
					}
				}
				foreach(Type classType in classTypes) {
					if(classType == null) {
						continue;
					}
					if(classType.Name != "SVNINFO") {
						continue;
					}

					FieldInfo[] fields = classType.GetFields();
					foreach(FieldInfo field in fields) {
						if(!field.IsStatic) {
							continue;
						}
						if(field.MemberType != MemberTypes.Field) {
							continue;
						}
						if(field.FieldType != typeof(string)) {
							continue;
						}
						switch(field.Name) {
							case "BuildTime":
								buildTime = field.GetValue(null) as string;
								break;
							case "RevisionString":
								svnRev = field.GetValue(null) as string;
								break;
						}
					}
				}
			}
			catch(Exception e) {
				_initErr = "Failed to get addin information.  Details:\n\n" + e.Message;
			}
		}

		~KioWareAddin() {

		}

		public string GetSessionId() {
			string ret;
			lock(_sessionLock) {
				ret = _sessionId;
			}
			return ret;
		}

		public bool IsRunning() {
			return _running;
		}

		public bool IsSessionActive() {
			bool ret;
			lock(_sessionLock) {
				ret = _sessionId.Length > 0;
			}
			return ret;
		}

		/// <summary>
		/// The delegates are read only when the host event fires, so setting them after an event
		/// has fired does not replay it; null disables forwarding.
		/// </summary>
		public void SetStartupEvents(OnStartupDelegate std, OnShutdownDelegate shd) {
			_kwStartup = std;
			_kwShutdown = shd;
		}

		public void SetSessionEvents(OnStartSessionDelegate ssd, OnEndSessionDelegate esd) {
			_kwStartSess = ssd;
			_kwEndSess = esd;
		}

		/// <summary>
		/// Order is: report any init error, mark running, log e.g. "Started\nr123\nBuild Time: ..."
		/// with whichever parts exist, open the registry key, then call the startup delegate. A
		/// null key is logged but startup continues; GetRegVal then returns null and
		/// IsScriptingAccessListSetUp returns false.
		/// </summary>
		void OnStartup() {
			if(_initErr != null) {
				Err(_initErr);
			}
			_running = true;
			string s =  "Started";
			if(svnRev != null) {
				s += "\nr" + svnRev;
			}
			if(buildTime != null) {
				s += "\nBuild Time: " + buildTime;
			}
			Log(s);
			regKey = Callbacks.AddinRegistryKey(name);
			if(regKey == null) {
				Err("Could not open addin registry key.");
			}
			if(_kwStartup != null) {
				_kwStartup();
			}
		}

		/// <summary>
		/// Unsubscribes before calling the shutdown delegate, so after this the instance receives
		/// no further host events.
		/// </summary>
		void OnShutdown() {
			_running = false;
			Events.OnStartupEvent -= OnStartup;
			Events.OnShutdownEvent -= OnShutdown;
			Events.OnStartSessionEvent -= OnStartSession;
			Events.OnEndSessionEvent -= OnEndSession;
			if(_kwShutdown != null) {
				_kwShutdown();
			}
		}

		/// <summary>
		/// The id is "Sess_" plus local time in yyyy-MM-dd_HH.mm.ss.fff form and is set before the
		/// delegate runs, so the delegate already sees it.
		/// </summary>
		void OnStartSession() {
			lock(_sessionLock) {
				_sessionId = "Sess_" + Util.GetDateTime(true);
			}
			if(_kwStartSess != null) {
				_kwStartSess();
			}
		}

		/// <summary>
		/// Cleared before the delegate runs, so IsSessionActive is already false inside the
		/// end-session delegate.
		/// </summary>
		void OnEndSession() {
			lock(_sessionLock) {
				_sessionId = string.Empty;
			}
			if(_kwEndSess != null) {
				_kwEndSess();
			}
		}

		/// <summary>
		/// Every entry is prefixed with the addin name and a newline.
		/// </summary>
		void _Log(EventLogType t, string s) {
			Callbacks.EventLog(t, name + ":\n" + s);
		}

		public void Log(string s) {
			_Log(EventLogType.LOG, s);
		}

		public void Err(string s) {
			_Log(EventLogType.ERR, s);
		}

		public void Warn(string s) {
			_Log(EventLogType.WARN, s);
		}

		/// <summary>
		/// Drops the hive and the last two segments of the addin key name and appends
		/// Security\ScriptingAccessList; for example "HKEY_LOCAL_MACHINE\P\Q\R" becomes
		/// "P\Security\ScriptingAccessList", which is always opened under LocalMachine. Returns
		/// true only when both "Access List Type" and "Access List Count" are nonzero. A missing
		/// key or a non-int value throws, which is logged through Err and gives false.
		/// </summary>
		public bool IsScriptingAccessListSetUp() {
			if(regKey == null) {
				return false;
			}
			string kiowareRegKeyPath = regKey.Name;
			kiowareRegKeyPath = kiowareRegKeyPath.Remove(0, kiowareRegKeyPath.IndexOf('\\') + 1); // remove HKLM\\
			kiowareRegKeyPath = kiowareRegKeyPath.Remove(kiowareRegKeyPath.LastIndexOf('\\')); // remove Settings key
			kiowareRegKeyPath = kiowareRegKeyPath.Remove(kiowareRegKeyPath.LastIndexOf('\\') + 1); // remove, and readd backslash to account for kiosks with alt config sections
			kiowareRegKeyPath += "Security\\ScriptingAccessList";
			RegistryKey rkScriptingAccessList = null;
			try {
				rkScriptingAccessList = Registry.LocalMachine.OpenSubKey(kiowareRegKeyPath);
				if((int)rkScriptingAccessList.GetValue("Access List Type", 0) == 0 || (int)rkScriptingAccessList.GetValue("Access List Count", 0) == 0) {
					return false;
				}
				return true;
			}
			catch(Exception e) {
				Err("An error occured when reading scripting acccess list settings.\nDetails:\n" + e.Message);
			}
			finally {
				if(rkScriptingAccessList != null) {
					rkScriptingAccessList.Close();
				}
			}
			return false;
		}

		/// <summary>
		/// Returns defVal when the value is absent and null when the lookup throws, including when
		/// regKey is null.
		/// </summary>
		public object GetRegVal(string n, object defVal) {
			return Util.GetRegVal(regKey, n, defVal);
		}
	}


	public static class Util {

		public static readonly string crlf = "\r\n";

		public static bool SetWndParent(IntPtr h, IntPtr hNewParent) {
			return NativeCode.SetParent(h, hNewParent) != IntPtr.Zero;
		}

		/// <summary>
		/// Uses the host process's main window; returns false when there is none or the lookup
		/// throws.
		/// </summary>
		public static bool SetWndParentToKW(IntPtr h) {
			IntPtr hKW;
			try {
				hKW = Process.GetCurrentProcess().MainWindowHandle;
			}
			catch(Exception) {
				hKW = IntPtr.Zero;
			}
			if(hKW == IntPtr.Zero) {
				return false;
			}
			return Util.SetWndParent(h, hKW);
		}

		/// <summary>
		/// Appends in place through ref; a null s throws.
		/// </summary>
		public static void EndWithBackSlash(ref string s) {
			if(!s.EndsWith("\\")) {
				s += '\\';
			}
		}

		public static string EndWithBackSlash(string s) {
			Util.EndWithBackSlash(ref s);
			return s;
		}

		/// <summary>
		/// Reads the default value of the key; returns "" when it is absent or unreadable,
		/// otherwise the path with a trailing backslash.
		/// </summary>
		public static string GetKioWareInstallDir() {
			string kiowareLoc = @"HKEY_LOCAL_MACHINE\Software\KioWare";
			try {
				kiowareLoc = Registry.GetValue(kiowareLoc, string.Empty, null) as string;
			}
			catch(Exception) {
				kiowareLoc = null;
			}
			if(kiowareLoc == null) {
				kiowareLoc = string.Empty;
			}
			else {
				EndWithBackSlash(ref kiowareLoc);
			}
			return kiowareLoc;
		}

		public static object GetRegVal(RegistryKey k, string n, object defVal) {
			try {
				return k.GetValue(n, defVal);
			}
			catch(Exception) { }
			return null;
		}

		/// <summary>
		/// Copies each character and replaces &amp;, &lt;, &gt; and " with entities; for example
		/// "a&lt;b" becomes "a&amp;lt;b".
		/// </summary>
		public static string EscapeForHTML(string s) {
			string ret = string.Empty;
			foreach(char c in s) {
				switch(c) {
					case '&':
						ret += @"&amp;";
						break;
					case '<':
						ret += @"&lt;";
						break;
					case '>':
						ret += @"&gt;";
						break;
					case '\"':
						ret += @"&quot;";
						break;
					case '=':
						ret += @"="; // needed for Base64 '=' sign padding at end
						break;
					default:
						ret += c;
						break;
				}
			}
			return ret;
		}

		/// <summary>
		/// Uses binary units of 1024; 1023 gives "1023 b", 1536 gives 1536/1024 = "1.5 K".
		/// Math.Round on decimal rounds half to even, and the decimal separator follows the current
		/// culture.
		/// </summary>
		public static string FormatFileSize(long sz) {
			decimal kbyte = 1 << 10;
			decimal mbyte = kbyte * kbyte;
			decimal gbyte = mbyte * kbyte;
			decimal tbyte = gbyte * kbyte;
			string ret;
			if(sz < kbyte) {
				ret = sz.ToString() + " b";
			}
			else if(sz < mbyte) {
				decimal szd = Math.Round(sz / kbyte, 2);
				ret = szd.ToString() + " K";
			}
			else if(sz < gbyte) {
				decimal szd = Math.Round(sz / mbyte, 2);
				ret = szd.ToString() + " M";
			}
			else if(sz < tbyte) {
				decimal szd = Math.Round(sz / gbyte, 2);
				ret = szd.ToString() + " G";
			}
			else {
				decimal szd = Math.Round(sz / tbyte, 2);
				ret = szd.ToString() + " T";
			}
			return ret;
		}

		/// <summary>
		/// Convert.ToByte(char) throws OverflowException for characters above 255, so only codes 0
		/// to 255 convert.
		/// </summary>
		public static byte[] ToBytes(string s) {
			byte[] bs = new byte[s.Length];
			for(int i=0; i<s.Length; i++) {
				bs[i] = Convert.ToByte(s[i]);
			}
			return bs;
		}

		/// <summary>
		/// Maps each of the first len bytes to the char with the same code, the inverse of ToBytes;
		/// len must not exceed bs.Length.
		/// </summary>
		public static void ToStrApp(byte[] bs, int len, ref StringBuilder sbAppTo) {
			sbAppTo.EnsureCapacity(sbAppTo.Length + len);
			for(int i=0; i<len; i++) {
				sbAppTo.Append((char) bs[i]);
			}
		}

		public static void ToStrApp(byte[] bs, int len, ref string sAppTo) {
			StringBuilder sb = new StringBuilder(sAppTo);
			Util.ToStrApp(bs, len, ref sb);
			sAppTo = sb.ToString();
		}

		public static string ToStr(byte[] bs, int len) {
			string ret = string.Empty;
			ToStrApp(bs, len, ref ret);
			return ret;
		}
		
		public static string ToStr(byte[] bs) {
			return ToStr(bs, bs.Length);
		}
		
		/// <summary>
		/// Produces decimal values joined by commas, e.g. {1,2,3} gives "1,2,3"; the trailing comma
		/// is trimmed with ToString(0, Length - 1), which is why empty input returns early.
		/// </summary>
		public static string ToStrVals(byte[] bs) {
			if(bs.Length == 0) {
				return string.Empty;
			}
			StringBuilder s = new StringBuilder(bs.Length);
			foreach(byte b in bs) {
				s.Append(b);
				s.Append(',');
			}
			return s.ToString(0, s.Length - 1);
		}

		/// <summary>
		/// Copies printable characters and writes others as their decimal value in brackets, so
		/// byte 10 becomes "[10]".
		/// </summary>
		public static string ToStrValsReadable(byte[] bs) {
			StringBuilder sb = new StringBuilder(bs.Length);
			char s;
			foreach(byte b in bs) {
				s = (char) b;
				if(char.IsLetterOrDigit(s) || char.IsSymbol(s) || (char.IsWhiteSpace(s) && s != '\n' && s != '\r') || char.IsSeparator(s) || char.IsPunctuation(s)) {
					sb.Append(s);
				}
				else {
					sb.Append('[');
					sb.Append(b);
					sb.Append(']');
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Maps each byte to one char and returns null on any IO error. With failIfOverMaxSize, a
		/// file longer than maxSz gives null; otherwise the text is cut to maxSz chars. For
		/// example, with maxSz 150000, the first read appends 102400 and the second appends only
		/// the remaining 47600.
		/// </summary>
		public static string GetFileContents(string path, int maxSz, bool failIfOverMaxSize) {
			byte[] buf = new byte[1024*100]; // 100k arbitrary
			FileStream fs = null;
			StringBuilder s = new StringBuilder();
			try {
				fs = new FileStream(path, FileMode.Open, FileAccess.Read);
				if(failIfOverMaxSize && fs.Length > maxSz) {
					return null;
				}
				int r;
				while(true) {
					r = fs.Read(buf, 0, buf.Length);
					if(r == 0) {
						break;
					}
					if(s.Length + r > maxSz) {
						r = maxSz - s.Length;
						Util.ToStrApp(buf, r, ref s);
						break;
					}
					Util.ToStrApp(buf, r, ref s);
				}
				return s.ToString();
			}
			catch(Exception) {
				return null;
			}
			finally {
				if(fs != null) {
					fs.Close();
				}
			}
		}

		public static string GetFileContents(string path, int maxSz) {
			return Util.GetFileContents(path, maxSz, false);
		}

		/// <summary>
		/// CRLF is replaced first so each pair becomes one CR rather than two.
		/// </summary>
		public static string ToCR(string s) {
			return s.Replace(Util.crlf, "\r").Replace('\n', '\r');
		}

		public static string ToLF(string s) {
			return s.Replace(Util.crlf, "\n").Replace('\r', '\n');
		}

		/// <summary>
		/// Normalising to LF first keeps an existing CRLF from becoming CR CR LF.
		/// </summary>
		public static string ToCRLF(string s) {
			return Util.ToLF(s).Replace("\n", Util.crlf);
		}

		/// <summary>
		/// Deletes subdirectories recursively, then files, and keeps dir itself; returns false if
		/// the setup throws or any single delete fails.
		/// </summary>
		public static bool DelDirContents(string dir) {
			DirectoryInfo di = null;
			FileInfo[] fis = null;
			DirectoryInfo[] dis = null;
			bool ret = true;
			try {
				Util.EndWithBackSlash(ref dir);
				di = new DirectoryInfo(dir);
				try {
					fis = di.GetFiles();
				}
				catch(Exception) {}
				try {
					dis = di.GetDirectories();
				}
				catch(Exception) {}
			}
			catch(Exception) {
				return false;
			}
			string delpath = null;
			if(dis != null) {
				foreach(DirectoryInfo i in dis) {
					delpath = dir + i.Name;
					try {
						Directory.Delete(delpath, true);
					}
					catch(Exception) {
						ret = false;
					}
				}
			}
			if(fis != null) {
				foreach(FileInfo i in fis) {
					delpath = dir + i.Name;
					try {
						File.Delete(delpath);
					}
					catch(Exception) {
						ret = false;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Uses local time in a sortable form whose characters are valid in file names.
		/// </summary>
		public static string GetDateTime(bool includeMilli) {
			string fmt = "yyyy-MM-dd_HH.mm.ss";
			if(includeMilli) {
				fmt += ".fff";
			}
			return DateTime.Now.ToString(fmt);
		}

		public static string GetDateTime() {
			return GetDateTime(false);
		}
	}

	/// <summary>
	/// Allowed only on constructors; KioWareAddin(Type) reads it from the addin's parameterless
	/// constructor.
	/// </summary>
	[AttributeUsage(AttributeTargets.Constructor, AllowMultiple=false, Inherited = false)]
	public class AddinNameAttribute : Attribute {
		public AddinNameAttribute(string name) {
			Name = name;
		}
		public string Name {get; internal set;}
	}

	/// <summary>
	/// The SW_ constants are the nCmdShow values for ShowWindow.
	/// </summary>
	public static class NativeCode {
		public const int SW_HIDE = 0;
		public const int SW_SHOWNORMAL = 1;
		public const int SW_NORMAL = 1;
		public const int SW_SHOWMINIMIZED = 2;
		public const int SW_SHOWMAXIMIZED = 3;
		public const int SW_MAXIMIZE = 3;
		public const int SW_SHOWNOACTIVATE = 4;
		public const int SW_SHOW = 5;
		public const int SW_MINIMIZE = 6;

		[DllImport("msvcrt.dll", EntryPoint="memcpy")]
		public static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);

		[DllImport("user32.dll", EntryPoint="GetForegroundWindow")]
		public static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll", EntryPoint="ShowWindow")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll", SetLastError=true)]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll", EntryPoint="SetParent")]
		public static extern IntPtr SetParent(IntPtr hToReParent, IntPtr hNewParent);
	}
}
