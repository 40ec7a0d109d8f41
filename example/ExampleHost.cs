// The example host: does the kiosk browser's part for the form-filling add-in. It imports the
// add-in's settings from a .reg file, loads the add-in, and drives a stand-in browser through the
// given steps, printing each page's fields after each step.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BRIRONO.KioWare.Addins;
using Kioware;
using Microsoft.Win32;
using mshtml;
using SHDocVw;

static class ExampleHost
{
    /// <summary>
    /// Exits with code 2 when no settings file is given and 0 otherwise. The add-in is created
    /// before Startup and CreateBrowser are raised because Events only calls handlers that are
    /// registered at the time of the call.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: ExampleHost.exe SETTINGS.reg [PAGE-PATH-OR-URL | refresh | close]...");
            return 2;
        }
        ImportReg(args[0]);

        new KWAutoFill();
        Events.Startup();
        WebBrowser browser = new WebBrowser();
        // The add-in gets the browser as an IUnknown pointer inside CreateBrowserEventArgs, not as
        // the object itself. A "close" step passes this same pointer to DestroyBrowser.
        IntPtr pBrowser = Marshal.GetIUnknownForObject(browser);
        Events.CreateBrowser(pBrowser);

        foreach (string step in args.Skip(1))
        {
            Console.WriteLine("> " + step);
            if (step == "refresh")
                browser.Refresh();
            else if (step == "close")
                Events.DestroyBrowser(pBrowser);
            else
                browser.Navigate(File.Exists(step) ? new Uri(Path.GetFullPath(step)).AbsoluteUri : step);
            // After a "close" step the browser still holds its last document, so Print lists that
            // page again.
            Print(browser, "");
        }
        Events.Shutdown();
        return 0;
    }

    // Key lines, "name"="text" and "name"=dword:hhhhhhhh values; other lines are ignored.
    static void ImportReg(string path)
    {
        // Group 1 is the quoted value name, group 2 is a quoted string value, and group 3 is the
        // eight hex digits of a dword. Inside quotes a backslash escapes the next character. For
        // example, "count"=dword:00000002 matches with group 3 = 00000002.
        Regex value = new Regex(@"^""((?:[^""\\]|\\.)*)""=(?:""((?:[^""\\]|\\.)*)""|dword:([0-9a-fA-F]{8}))$");
        RegistryKey key = null;
        foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
        {
            Match m = value.Match(line);
            // "[HKEY_LOCAL_MACHINE\" is 20 characters, so Substring(20, Length - 21) keeps only
            // the subkey path without the closing bracket. Values that come before any such header
            // are dropped because key is still null.
            if (line.StartsWith(@"[HKEY_LOCAL_MACHINE\") && line.EndsWith("]"))
                key = Registry.LocalMachine.CreateSubKey(line.Substring(20, line.Length - 21));
            else if (m.Success && key != null && m.Groups[3].Success)
                key.SetValue(Unescape(m.Groups[1].Value), Convert.ToInt32(m.Groups[3].Value, 16));
            else if (m.Success && key != null)
                key.SetValue(Unescape(m.Groups[1].Value), Unescape(m.Groups[2].Value));
        }
    }

    static string Unescape(string s)
    {
        // Drops each escaping backslash and keeps the character after it, so \\ becomes \ and \"
        // becomes ".
        return Regex.Replace(s, @"\\(.)", "$1");
    }

    /// <summary>
    /// Walks the page and then each frame recursively, adding two spaces of indent per frame level.
    /// It prints nothing for a browser that has never loaded a document.
    /// </summary>
    static void Print(WebBrowser page, string indent)
    {
        if (page.Document == null)
            return;
        Console.WriteLine(indent + page.LocationURL);
        foreach (HTMLFieldElement field in ((HTMLDocumentClass)page.Document).fields)
            Console.WriteLine(indent + "  id=" + field.id + " name=" + field.name + " value=" + field.value);
        foreach (WebBrowser frame in page.Frames)
            Print(frame, indent + "  ");
    }
}
