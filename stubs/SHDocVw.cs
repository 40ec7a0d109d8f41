// Stand-in for the browser control (namespace SHDocVw). Not a browser: it reads a page from its
// URL (a file: URL or a local server), keeps its fields and frames (see mshtml.cs) and raises the
// events that an add-in handles, in the order that the host's browser raises them.
using System;
using System.Collections.Generic;
using System.Net;
using mshtml;

namespace SHDocVw
{
    public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel);
    public delegate void DWebBrowserEvents2_DownloadBeginEventHandler();
    public delegate void DWebBrowserEvents2_DownloadCompleteEventHandler();
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);

    public class WebBrowser
    {
        public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
        public event DWebBrowserEvents2_DownloadBeginEventHandler DownloadBegin;
        public event DWebBrowserEvents2_DownloadCompleteEventHandler DownloadComplete;
        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

        public object Document { get; private set; }
        public string LocationURL { get; private set; }
        public List<WebBrowser> Frames { get; private set; }

        public void Navigate(string url)
        {
            RaiseBeforeNavigate2(this, url);
            Download(() => Load(url));
            foreach (WebBrowser frame in Frames)
            {
                RaiseBeforeNavigate2(frame, frame.LocationURL);
                RaiseDocumentComplete(frame);
            }
            RaiseDocumentComplete(this);
        }

        // Reloads the page, its fields back to the page's own values, with no navigation events;
        // its frames stay as they are.
        public void Refresh()
        {
            Download(() => Document = Read(LocationURL));
        }

        void Download(Action load)
        {
            Raise(() => { if (DownloadBegin != null) DownloadBegin(); });
            load();
            Raise(() => { if (DownloadComplete != null) DownloadComplete(); });
        }

        static HTMLDocumentClass Read(string url)
        {
            using (WebClient client = new WebClient())
                return new HTMLDocumentClass(client.DownloadString(url));
        }

        void Load(string url)
        {
            LocationURL = url;
            HTMLDocumentClass document = Read(url);
            Document = document;
            Frames = new List<WebBrowser>();
            foreach (string src in document.frameSources)
            {
                WebBrowser frame = new WebBrowser();
                frame.Load(new Uri(new Uri(url), src).AbsoluteUri);
                Frames.Add(frame);
            }
        }

        void RaiseBeforeNavigate2(WebBrowser browser, string location)
        {
            Raise(() =>
            {
                object url = location, flags = null, targetFrameName = null, postData = null, headers = null;
                bool cancel = false;
                if (BeforeNavigate2 != null) BeforeNavigate2(browser, ref url, ref flags, ref targetFrameName, ref postData, ref headers, ref cancel);
            });
        }

        void RaiseDocumentComplete(WebBrowser browser)
        {
            Raise(() =>
            {
                object url = browser.LocationURL;
                if (DocumentComplete != null) DocumentComplete(browser, ref url);
            });
        }

        // As at the control's COM boundary, a handler's exception does not reach the host.
        static void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception e)
            {
                Console.WriteLine("Browser event handler failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
