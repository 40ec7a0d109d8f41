using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BRIRONO.KioWare.Addins;
using Kioware;
using mshtml;
using SHDocVw;
using Xunit;

namespace Tests
{
    public class AddinTests : HostTest
    {
        const string Name = "BRIRONO.KioWare.Addins.KWAutoFill";
        WebBrowser browser = new WebBrowser();
        IntPtr pBrowser;

        public AddinTests()
        {
            // The user input has no value attribute, so it starts as "". The textarea is found by
            // its name, comment, and starts as "old". The frame's input, code, starts as "0".
            File.WriteAllText(Path.Combine(dir, "form.html"), "<form><input id='user' name='login'><textarea name='comment'>old</textarea>"
                + "<iframe src='frame.html'></iframe></form>");
            File.WriteAllText(Path.Combine(dir, "frame.html"), "<input type=text id=code value=0>");
        }

        // Settings as name, value pairs under the add-in's key; the host creates the add-in and a browser.
        void Start(params object[] settings)
        {
            // Settings are written before the add-in is created and Startup is raised. Arguments
            // go in name, value pairs, so an odd count throws at settings[i + 1]. Boxed ints are
            // stored as DWORDs and strings as string values.
            Microsoft.Win32.RegistryKey key = Key(@"Settings\AddIns\" + Name);
            for (int i = 0; i < settings.Length; i += 2)
                key.SetValue((string)settings[i], settings[i + 1]);
            new KWAutoFill();
            Events.Startup();
            pBrowser = Marshal.GetIUnknownForObject(browser);
            Events.CreateBrowser(pBrowser);
        }

        string Open(string page)
        {
            browser.Navigate(new Uri(Path.Combine(dir, page)).AbsoluteUri);
            // Returns "" when nothing filled the user field, since the page gives it no value.
            return Field(browser, "user");
        }

        static string Field(WebBrowser page, string idOrName)
        {
            // Matches id or name, so "comment" finds the textarea by name. First throws if no
            // field matches.
            return ((HTMLDocumentClass)page.Document).fields.First(f => f.id == idOrName || f.name == idOrName).value;
        }

        /// <summary>
        /// Entry 1 matches URLs ending in form.html; it fills user with alice and comment, given
        /// type 1, with hello. Entry 2 matches any URL containing "frame" and fills code with 42.
        /// </summary>
        static readonly object[] formAndFrame = {
            "count", 2,
            "1_url", "form\\.html$", "1_count", 2, "1_1_id", "user", "1_1_value", "alice", "1_2_id", "comment", "1_2_value", "hello", "1_2_type", 1,
            "2_url", "frame", "2_count", 1, "2_1_id", "code", "2_1_value", "42",
        };

        [Fact]
        public void StartupLogsAndLoadsSettings()
        {
            Start(formAndFrame);
            Assert.Contains("LOG: " + Name + ":\nStarted\nr599:600M\nBuild Time: 7/7/2015 1:37:05 PM\n", Log);
            Assert.Contains("Info: AutoFill is starting.\n", Log);
            Assert.DoesNotContain("ERR", Log);
        }

        [Fact]
        public void MissingRegistryKeyIsAnError()
        {
            // No settings are written, so the add-in's key is missing. Both errors are logged, yet
            // its browser handlers still run without throwing and fill nothing.
            new KWAutoFill();
            Events.Startup();
            Assert.Contains("ERR: " + Name + ":\nCould not open addin registry key.", Log);
            Assert.Contains("ERR: " + Name + ":\nGetSettings failed.", Log);

            Events.CreateBrowser(Marshal.GetIUnknownForObject(browser));
            Assert.Equal("", Open("form.html"));
            Assert.DoesNotContain("Browser event handler failed", Log);
        }

        [Fact]
        public void FillsMatchingPagesAndFrames()
        {
            Start(formAndFrame);
            Assert.Equal("alice", Open("form.html"));
            Assert.Equal("hello", Field(browser, "comment"));
            Assert.Equal("42", Field(browser.Frames[0], "code"));

            File.WriteAllText(Path.Combine(dir, "other.html"), "<input id=user value=mine>");
            // other.html does not match form\.html$, so its user field keeps its own value.
            Assert.Equal("mine", Open("other.html"));
        }

        [Fact]
        public void RefillsOnRefresh()
        {
            Start(formAndFrame);
            Open("form.html");
            browser.Refresh();
            Assert.Equal("alice", Field(browser, "user"));
            Assert.Equal("hello", Field(browser, "comment"));
        }

        [Fact]
        public void ClosedBrowserAndShutDownHostAreNoLongerFilled()
        {
            Start(formAndFrame);
            Events.DestroyBrowser(pBrowser);
            // Events.Raise logs this handler exception instead of rethrowing it, so the test goes
            // on.
            Assert.Contains("ERR: Add-in handler failed: ArgumentException", Log);
            Assert.Equal("", Open("form.html"));

            browser = new WebBrowser();
            Events.CreateBrowser(Marshal.GetIUnknownForObject(browser));
            // A new browser is registered and then the host shuts down; after that, even a fresh
            // browser is left unfilled.
            Events.Shutdown();
            Assert.Contains("Info: AutoFill is stopping.", Log);
            Assert.Equal("", Open("form.html"));
        }

        [Fact]
        public void BadSettingsAreReportedAndSkipped()
        {
            // Entry 1 has no url, and entry 2's first field has no value. Entry 3's url "(" is not
            // a valid pattern, and entry 4's field has type 7.
            Start("count", 4,
                "1_count", 1, "1_1_id", "user", "1_1_value", "no url",
                "2_url", "form", "2_count", 2, "2_1_id", "user", "2_2_id", "comment", "2_2_value", "still filled", "2_2_type", 1,
                "3_url", "(", "3_count", 1, "3_1_id", "user", "3_1_value", "bad pattern",
                "4_url", "form", "4_count", 1, "4_1_id", "user", "4_1_value", "unknown type", "4_1_type", 7);

            Assert.Contains("WARN: " + Name + ":\nThere was an error(98)", Log);
            Assert.Contains("WARN: " + Name + ":\nThere was an error(99)", Log);
            Assert.Contains("ERR: " + Name + ":\nFailed to create AutoFillData entry.", Log);
            Assert.Equal("", Open("form.html"));
            // Entry 2 still fills its comment field even though its user field has no value.
            Assert.Equal("still filled", Field(browser, "comment"));
            Assert.Contains("ERR: " + Name + ":\nUnknown type(100)", Log);
        }
    }
}
