using System;
using System.IO;
using System.Text;
using System.Xml;
using Kioware;
using KWAddinUtilLib;
using Xunit;

namespace Tests
{
    public class NamedAddin
    {
        /// <summary>
        /// "Named" becomes the add-in's name. It appears as the prefix of each log line and as the
        /// subkey read under Settings\AddIns.
        /// </summary>
        [AddinName("Named")]
        public NamedAddin() { }
    }

    /// <summary>
    /// Has no AddinName, so the add-in takes the type's full name instead.
    /// </summary>
    public class PlainAddin { }

    // Build info that KioWareAddin reads from the add-in's assembly.
    public static class SVNINFO
    {
        /// <summary>
        /// These must match the LOG line expected below: "r" + RevisionString, then "Build Time: "
        /// + BuildTime.
        /// </summary>
        public static string BuildTime = "1/2/2026 3:04:05 PM";
        public static string RevisionString = "10:11";
    }

    public class LibraryTests : HostTest
    {
        [Fact]
        public void IdentityAndLogging()
        {
            KioWareAddin addin = new KioWareAddin(typeof(NamedAddin));
            Events.Startup();
            addin.Warn("careful");
            addin.Err("broken");

            // Each log entry is "TYPE: name:" followed by the text and a newline.
            Assert.Contains("LOG: Named:\nStarted\nr10:11\nBuild Time: 1/2/2026 3:04:05 PM\n", Log);
            Assert.Contains("WARN: Named:\ncareful\n", Log);
            Assert.Contains("ERR: Named:\nbroken\n", Log);
            Assert.Equal(typeof(PlainAddin).FullName, new KioWareAddin(typeof(PlainAddin)).name);
#pragma warning disable 612
            // Warning 612 is the compiler's warning for a member marked Obsolete; the constructor
            // that takes a plain name is such a member.
            Assert.Equal("Given", new KioWareAddin("Given").name);
#pragma warning restore 612
        }

        [Fact]
        public void FailedAddinInformationIsLoggedAtStartup()
        {
            // With a null type there is no name, so the error line starts with an empty name
            // before the colon.
            new KioWareAddin((Type)null);
            Events.Startup();
            Assert.Contains("ERR: :\nFailed to get addin information.", Log);
        }

        [Fact]
        public void RunningAndSessions()
        {
            string calls = "";
            KioWareAddin addin = new KioWareAddin(typeof(PlainAddin));
            addin.SetStartupEvents(() => calls += "start,", () => calls += "stop,");
            addin.SetSessionEvents(() => calls += "session,", () => calls += "end,");

            // Running state follows Startup and Shutdown, and session state follows StartSession
            // and EndSession.
            Assert.False(addin.IsRunning());
            Events.Startup();
            Assert.True(addin.IsRunning());
            Events.StartSession();
            Assert.True(addin.IsSessionActive());
            // The id is "Sess_" followed by the start time to the millisecond, such as
            // Sess_2026-01-02_15.04.05.123. It is "" once the session ends.
            Assert.Matches(@"^Sess_\d{4}-\d\d-\d\d_\d\d\.\d\d\.\d\d\.\d{3}$", addin.GetSessionId());
            Events.EndSession();
            Assert.False(addin.IsSessionActive());
            Assert.Equal("", addin.GetSessionId());
            Events.Shutdown();
            Assert.False(addin.IsRunning());
            // This second Startup adds nothing to calls, so after Shutdown the add-in no longer
            // answers host events.
            Events.Startup();
            Assert.Equal("start,session,end,stop,", calls);
        }

        [Fact]
        public void Registry()
        {
            // The empty value name is the key's default value. The install directory is returned
            // from it with a trailing backslash added.
            Key("").SetValue("", "/opt/kioware");
            Key(@"Settings\AddIns\Named").SetValue("count", 3);
            Key(@"Settings\Security\ScriptingAccessList").SetValue("Access List Type", 1);
            KioWareAddin addin = new KioWareAddin(typeof(NamedAddin));
            Events.Startup();

            Assert.Equal(3, addin.GetRegVal("count", 0));
            Assert.Equal("none", addin.GetRegVal("absent", "none"));
            // A null key gives null rather than the given default.
            Assert.Null(Util.GetRegVal(null, "count", 0));
            Assert.Equal("/opt/kioware\\", Util.GetKioWareInstallDir());
            // The access list counts as set up only once "Access List Count" exists. The check
            // reads the registry on each call, so setting the count after Startup changes the
            // result.
            Assert.False(addin.IsScriptingAccessListSetUp());
            Key(@"Settings\Security\ScriptingAccessList").SetValue("Access List Count", 2);
            Assert.True(addin.IsScriptingAccessListSetUp());
            Assert.DoesNotContain("ERR", Log);
        }

        [Fact]
        public void MissingRegistryKeys()
        {
            // With no KioWare key at all, the install directory is "".
            Assert.Equal("", Util.GetKioWareInstallDir());
            KioWareAddin addin = new KioWareAddin(typeof(NamedAddin));
            Events.Startup();
            Assert.Contains("ERR: Named:\nCould not open addin registry key.", Log);
            Assert.Null(addin.GetRegVal("count", 0));
            Assert.False(addin.IsScriptingAccessListSetUp());

            // Now the add-in key exists but the Security key does not. The second Startup and the
            // check below then log an error instead of throwing.
            Key(@"Settings\AddIns\Named");
            Events.Startup();
            Assert.False(addin.IsScriptingAccessListSetUp());
            Assert.Contains("ERR: Named:\nAn error occured when reading scripting acccess list settings.", Log);
        }

        [Fact]
        public void XmlSettings()
        {
            string path = Path.Combine(dir, "settings.xml");
            // Each setting has key-path, value-name, value-type and value elements; the second
            // setting has no value element.
            File.WriteAllText(path, "<settings><setting><key-path>Kiosk\\Main</key-path><value-name>Home</value-name>"
                + "<value-type>STRING</value-type><value>start.html</value></setting>"
                + "<setting><key-path>Kiosk</key-path><value-name>Empty</value-name><value-type>string</value-type></setting></settings>");
            KWXMLParser fromUrl = new KWXMLParser(new Uri(path).AbsoluteUri);
            XmlDocument xml = new XmlDocument();
            xml.Load(path);
            KWXMLParser fromXml = new KWXMLParser(xml);

            // Key path and value name are matched without regard to case, and the value type comes
            // back lowercased: "STRING" gives "string".
            KWXMLEntry entry = fromUrl["KIOSK\\main", "home"];
            Assert.Equal("Kiosk\\Main", entry.KeyPath);
            Assert.Equal("Home", entry.ValueName);
            Assert.Equal("string", entry.ValueType);
            Assert.Equal("start.html", entry.Value);
            Assert.Equal("start.html", fromXml.GetValue("kiosk\\main", "HOME", "default"));
            // Lookup is by both key path and value name, so Kiosk with Home finds nothing.
            // GetValue also falls back to the default for an entry that has no value.
            Assert.Null(fromXml["Kiosk", "Home"]);
            Assert.Equal("default", fromXml.GetValue("Kiosk", "Home", "default"));
            Assert.Equal("default", fromXml.GetValue("Kiosk", "Empty", "default"));
        }

        [Fact]
        public void Text()
        {
            // Escapes <, >, " and &.
            Assert.Equal("&lt;a href=&quot;x&quot;&gt;&amp;=&lt;/a&gt;", Util.EscapeForHTML("<a href=\"x\">&=</a>"));
            // In each conversion "\r\n" counts as one break, so the four parts get exactly three
            // separators.
            Assert.Equal("a\rb\rc\rd", Util.ToCR("a\r\nb\nc\rd"));
            Assert.Equal("a\nb\nc\nd", Util.ToLF("a\r\nb\nc\rd"));
            Assert.Equal("a\r\nb\r\nc\r\nd", Util.ToCRLF("a\r\nb\nc\rd"));
            // Units step by 1024 with up to two decimals: 1536 / 1024 = 1.5 K, and 9 << 28 = 2.25
            // × 2^30 gives 2.25 G. Sizes below 1024 print as bytes with "b".
            Assert.Equal("1023 b", Util.FormatFileSize(1023));
            Assert.Equal("1.5 K", Util.FormatFileSize(1536));
            Assert.Equal("1 M", Util.FormatFileSize(1048576));
            Assert.Equal("2.25 G", Util.FormatFileSize(9L << 28));
            Assert.Equal("3 T", Util.FormatFileSize(3L << 40));
            // Same date-time layout as the session id, but without milliseconds.
            Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d\.\d\d\.\d\d$", Util.GetDateTime());
        }

        [Fact]
        public void Bytes()
        {
            byte[] bytes = Util.ToBytes("A\n\u00ff");
            Assert.Equal(new byte[] { 65, 10, 255 }, bytes);
            Assert.Equal("A\n\u00ff", Util.ToStr(bytes));
            Assert.Equal("A", Util.ToStr(bytes, 1));
            string s = "x";
            Util.ToStrApp(bytes, 2, ref s);
            Assert.Equal("xA\n", s);
            // ToStrVals gives decimal byte values joined by commas, and "" for no bytes.
            // ToStrValsReadable shows \n and \r as [10] and [13] and keeps the space and ÿ as they
            // are.
            Assert.Equal("65,10,255", Util.ToStrVals(bytes));
            Assert.Equal("", Util.ToStrVals(new byte[0]));
            Assert.Equal("A[10]\u00ff b[13]", Util.ToStrValsReadable(Util.ToBytes("A\n\u00ff b\r")));
        }

        [Fact]
        public void Files()
        {
            string path = Path.Combine(dir, "file.txt");
            File.WriteAllText(path, "abcdef", Encoding.ASCII);
            // The file holds 6 bytes. A true third argument gives null when asked for 4, while the
            // two-argument call returns the first 4. A missing file gives null.
            Assert.Equal("abcdef", Util.GetFileContents(path, 6, true));
            Assert.Equal("abcd", Util.GetFileContents(path, 4));
            Assert.Null(Util.GetFileContents(path, 4, true));
            Assert.Null(Util.GetFileContents(Path.Combine(dir, "missing.txt"), 4));

            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "inner.txt"), "x");
            // Deletes every file and subfolder but keeps the folder itself, since the folder is
            // still listed afterward.
            Assert.True(Util.DelDirContents(dir));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
            // A backslash is added only when the string does not already end with one.
            Assert.Equal("a\\", Util.EndWithBackSlash("a"));
            Assert.Equal("a\\", Util.EndWithBackSlash("a\\"));
        }

        [Fact]
        public void NoMainWindowToParentTo()
        {
            // With no host main window here, parenting fails and returns false.
            Assert.False(Util.SetWndParentToKW(new IntPtr(1)));
        }
    }
}
