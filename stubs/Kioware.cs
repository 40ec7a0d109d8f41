// Stand-in for the kiosk browser host's add-in API (namespace Kioware). The host program is not
// here: this holds only what the add-ins call, and the host's own calls that raise its events.
using System;
using System.Reflection;
using Microsoft.Win32;

namespace Kioware
{
    public enum EventLogType { LOG, WARN, ERR, Info }

    public class CreateBrowserEventArgs
    {
        public IntPtr pIWebBrowser2;
        public CreateBrowserEventArgs(IntPtr pIWebBrowser2) { this.pIWebBrowser2 = pIWebBrowser2; }
    }

    public class DestroyBrowserEventArgs
    {
        public IntPtr pIWebBrowser2;
        public DestroyBrowserEventArgs(IntPtr pIWebBrowser2) { this.pIWebBrowser2 = pIWebBrowser2; }
    }

    public delegate void OnStartupDelegate();
    public delegate void OnShutdownDelegate();
    public delegate void OnStartSessionDelegate();
    public delegate void OnEndSessionDelegate();
    public delegate void OnCreateBrowserDelegate(CreateBrowserEventArgs args);
    public delegate void OnDestroyBrowserDelegate(DestroyBrowserEventArgs args);

    public static class Events
    {
        public static event OnStartupDelegate OnStartupEvent;
        public static event OnShutdownDelegate OnShutdownEvent;
        public static event OnStartSessionDelegate OnStartSessionEvent;
        public static event OnEndSessionDelegate OnEndSessionEvent;
        public static event OnCreateBrowserDelegate OnCreateBrowserEvent;
        public static event OnDestroyBrowserDelegate OnDestroyBrowserEvent;

        public static void Startup() { Raise(OnStartupEvent); }
        public static void Shutdown() { Raise(OnShutdownEvent); }
        public static void StartSession() { Raise(OnStartSessionEvent); }
        public static void EndSession() { Raise(OnEndSessionEvent); }
        public static void CreateBrowser(IntPtr pIWebBrowser2) { Raise(OnCreateBrowserEvent, new CreateBrowserEventArgs(pIWebBrowser2)); }
        public static void DestroyBrowser(IntPtr pIWebBrowser2) { Raise(OnDestroyBrowserEvent, new DestroyBrowserEventArgs(pIWebBrowser2)); }

        // Each add-in's handler runs on its own: an exception is logged and the host goes on.
        static void Raise(Delegate evt, params object[] args)
        {
            if (evt == null)
                return;
            foreach (Delegate handler in evt.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    Callbacks.EventLog(EventLogType.ERR, "Add-in handler failed: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                }
            }
        }
    }

    public static class Callbacks
    {
        public static void EventLog(EventLogType type, string text)
        {
            Console.WriteLine(type + ": " + text);
        }

        // Null when the add-in has no key.
        public static RegistryKey AddinRegistryKey(string name)
        {
            return Registry.LocalMachine.OpenSubKey(@"Software\KioWare\Settings\AddIns\" + name);
        }
    }
}
