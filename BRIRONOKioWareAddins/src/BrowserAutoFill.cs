using System;
using System.Runtime.InteropServices;

using SHDocVw;

namespace BRIRONO.KioWare.Addins
{
    partial class BrowserAutoFill
    {
        // AddIn object
        private KWAutoFill kwaf;

        // The browser object
        private WebBrowser br;

        // Event handler objects
        DWebBrowserEvents2_DocumentCompleteEventHandler evtDocumentComplete;
        DWebBrowserEvents2_BeforeNavigate2EventHandler evtBeforeNavigate2;
        DWebBrowserEvents2_DownloadBeginEventHandler evtDownloadBegin;
        DWebBrowserEvents2_DownloadCompleteEventHandler evtDownloadComplete;

        // counters
        int m_nPageCounter = 0;
        int m_nObjCounter = 0;
        bool m_bIsRefresh = false;

        public BrowserAutoFill(WebBrowser br, KWAutoFill kwaf)
        {
            this.br = br;
            this.kwaf = kwaf;

            evtDocumentComplete = new DWebBrowserEvents2_DocumentCompleteEventHandler(Events_DocumentComplete);
            br.DocumentComplete += evtDocumentComplete;

            evtBeforeNavigate2 = new DWebBrowserEvents2_BeforeNavigate2EventHandler(Events_BeforeNavigate2);
            br.BeforeNavigate2 += evtBeforeNavigate2;

            evtDownloadBegin = new DWebBrowserEvents2_DownloadBeginEventHandler(Events_DownloadBegin);
            br.DownloadBegin += evtDownloadBegin;

            evtDownloadComplete = new DWebBrowserEvents2_DownloadCompleteEventHandler(Events_DownloadComplete);
            br.DownloadComplete += evtDownloadComplete;
        }

        public void Destroy()
        {
            br.DocumentComplete -= evtDocumentComplete;
            br.DownloadBegin -= evtDownloadBegin;
            br.DownloadComplete -= evtDownloadComplete;
            br.BeforeNavigate2 -= evtBeforeNavigate2;

            Marshal.ReleaseComObject(br);
            br = null;
        }

        private void Events_BeforeNavigate2(object pDisp, ref object URL,
            ref object Flags, ref object TargetFrameName,
            ref object PostData, ref object Headers,
            ref bool Cancel)
        {
            // Paired with the decrement in DocumentComplete, so zero means no navigation is
            // pending and a download that starts then must come from a refresh.
            m_nPageCounter++;
        }

        private void Events_DownloadBegin()
        {
            m_nObjCounter++;

            // If this happens before a document is complete, we know it is a
            // refresh and not a navigation. This is so we only try to refill
            // forms on refresh.
            if (m_nPageCounter == 0)
            { 
                // Set only when no navigation is pending; cleared only after a refill in
                // DownloadComplete.
                m_bIsRefresh = true;
            }
        }

        private void Events_DownloadComplete()
        {
            m_nObjCounter--;

            // this is a refresh, and we have no object in progress.
            if (m_bIsRefresh == true && m_nObjCounter == 0)
            {
                // Runs once the last outstanding download of the refresh finishes, so the fields
                // exist before they are filled.
                kwaf.fillFields(br, br.LocationURL);

                // disable the refresh trigger
                m_bIsRefresh = false;
            }
        }

        private void Events_DocumentComplete(object pDisp, ref object URL)
        {
            m_nPageCounter--;

            // Decrement first so the page counter stays balanced even when no address is given.
            if (URL == null)
            {
                return;
            }

            // We call this method here to work if the refresh is pressed
            // on a page that gets a FORM POST typically. That case will
            // cause a page to be destroyed and done reloaded, loffing the
            // entire process.
            // As we do not know if it is a refresh ( for sure) at this point
            // we simply call the method - it's no real big deal if it gets 
            // called twice.

            kwaf.fillFields(br, (String) URL);
            
            // Frames report their own DocumentComplete with pDisp set to the frame's browser, so
            // the frame is filled from its own address as well.
            if (pDisp != br)
            {
                // this is a frame, fill the fields here.
                WebBrowser objWB = pDisp as WebBrowser;
                kwaf.fillFields(objWB, objWB.LocationURL);
            }
        }
    }
}
