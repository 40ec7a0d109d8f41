/*
 * Loads autofill rules from the add-in's registry settings at startup and writes the configured
 * values into form fields of pages whose URL matches. KWAutoFill attaches a BrowserAutoFill
 * wrapper to each browser the host creates, keyed by its IWebBrowser2 pointer. It detaches that
 * wrapper when the browser is destroyed or the add-in shuts down. The wrappers call fillFields
 * with a browser and URL, and every rule whose regex matches that URL sets its fields in the
 * document. The rule array is replaced only after GetSettings has read all rules, so fillFields
 * sees either the empty initial array or a complete set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Microsoft.Win32;

using SHDocVw;

using KWAddinUtilLib;

namespace BRIRONO.KioWare.Addins
{
    public class KWAutoFill
    {
        /// <summary>
        /// Host wrapper used for registry access, the startup and shutdown hooks, and the Warn/Err
        /// logging that reports rule and fill problems.
        /// </summary>
        internal KioWareAddin addin;

        /// <summary>
        /// The delegates are kept in fields so the same instances can be unsubscribed in
        /// Events_OnShutdownEvent.
        /// </summary>
        private Kioware.OnCreateBrowserDelegate evtCreateBrowser;
        private Kioware.OnDestroyBrowserDelegate evtDestroyBrowser;

        /// <summary>
        /// Maps each browser's IWebBrowser2 pointer, as passed in the host's create and destroy
        /// events, to the wrapper listening to that browser.
        /// </summary>
        private Dictionary<IntPtr, BrowserAutoFill> brList;

        /// <summary>
        /// Starts empty, so fillFields writes nothing until GetSettings has loaded rules.
        /// </summary>
        private AutoFillData[] afds = new AutoFillData[0];

        public KWAutoFill()
        {

            addin = new KioWareAddin(this.GetType());

            brList = new Dictionary<IntPtr, BrowserAutoFill>();
            // Rules are read in the startup handler rather than here, so wrappers created before
            // startup fill nothing until then.
            addin.SetStartupEvents(new Kioware.OnStartupDelegate(Events_OnStartupEvent), new Kioware.OnShutdownDelegate(Events_OnShutdownEvent));


            evtCreateBrowser = new Kioware.OnCreateBrowserDelegate(Events_OnCreateBrowserEvent);
            Kioware.Events.OnCreateBrowserEvent += evtCreateBrowser;

            evtDestroyBrowser = new Kioware.OnDestroyBrowserDelegate(Events_OnDestroyBrowserEvent);
            Kioware.Events.OnDestroyBrowserEvent += evtDestroyBrowser;
        }

        private void Events_OnStartupEvent()
        {
            Kioware.Callbacks.EventLog(Kioware.EventLogType.Info, "AutoFill is starting.");

            GetSettings();
        }

        private void Events_OnShutdownEvent()
        {
            Kioware.Callbacks.EventLog(Kioware.EventLogType.Info, "AutoFill is stopping.");

            Kioware.Events.OnCreateBrowserEvent -= evtCreateBrowser;
            Kioware.Events.OnDestroyBrowserEvent -= evtDestroyBrowser;

            // Each wrapper unhooks its browser events and releases its COM browser object before
            // the map is emptied.
            foreach (BrowserAutoFill bafill in brList.Values)
            {
                bafill.Destroy();
            }
            brList.Clear();
        }

        private void Events_OnCreateBrowserEvent(Kioware.CreateBrowserEventArgs hpArgs)
        {
            // Gets a runtime-callable wrapper for the host's IWebBrowser2 pointer; the
            // BrowserAutoFill keeps it and releases it in Destroy.
            WebBrowser br = (WebBrowser)Marshal.GetObjectForIUnknown(hpArgs.pIWebBrowser2);

            BrowserAutoFill bafill = new BrowserAutoFill(br, this);

            // Dictionary.Add throws if this pointer is already a key, so a pointer must see its
            // destroy event before it can be registered again.
            brList.Add(hpArgs.pIWebBrowser2, bafill);

            br = null;
        }

        private void Events_OnDestroyBrowserEvent(Kioware.DestroyBrowserEventArgs hpArgs)
        {
            BrowserAutoFill bafill;
            // Pointers without a wrapper are ignored, so a destroy event for an unknown browser
            // does nothing.
            if (!brList.TryGetValue(hpArgs.pIWebBrowser2, out bafill) || bafill == null)
                return;

            // The entry is removed before Destroy, so the map never holds a wrapper whose browser
            // has been released.
            brList.Remove(hpArgs.pIWebBrowser2);

            bafill.Destroy();
        }

        // fills the configured fields of the document in the given browser
        internal void fillFields(WebBrowser br, string URL)
        {
            // Go over all the forms entries we have
            for (int i = 0; i < afds.Length; i++)
            {
                // Each rule has its own try, so an exception in one rule is logged as error 102
                // and the remaining rules are still applied.
                try
                {
                    // Several rules can match one URL and are applied in array order; with
                    // registry rules 1 to 3 the array holds 3, 2, 1, so rule 1 writes a shared
                    // field last.
                    AutoFillData afd = afds[i];

                    // Check regex
                    if (afd.url.IsMatch(URL))
                    {
                        mshtml.IHTMLDocument3 doc = null;
                        object o = null;

                        // If the document does not expose IHTMLDocument3, doc is null and each
                        // field lookup below throws, which the inner catch logs as error 101.
                        doc = br.Document as mshtml.IHTMLDocument3;

                        // The three arrays are parallel and the loop stops at the shortest; for
                        // example 3 ids, 3 types and 2 values fill only the first two fields.
                        for (int j = 0; j < afd.ids.Length && j < afd.types.Length && j < afd.values.Length; j++)
                        {
                            try
                            {
                                // Type 0 looks up one element by id and type 1 looks up elements
                                // by name; any other code is logged and skipped.
                                switch (afd.types[j])
                                {
                                    case 0:
                                        o = doc.getElementById(afd.ids[j]);
                                        if (o != null)
                                        {
                                            // The exact runtime class is compared, so only input
                                            // and textarea elements are written; any other element
                                            // with that id is left unchanged.
                                            if (o.GetType().Equals(typeof(mshtml.HTMLInputElementClass)))
                                            {
                                                (o as mshtml.IHTMLInputElement).value = afd.values[j];
                                            }
                                            else if (o.GetType().Equals(typeof(mshtml.HTMLTextAreaElementClass)))
                                            {
                                                (o as mshtml.IHTMLTextAreaElement).value = afd.values[j];
                                            }
                                        }
                                        break;
                                    case 1:
                                        string name = afd.ids[j];
                                        mshtml.IHTMLElementCollection c = doc.getElementsByName(name);
                                        if (c != null)
                                        {
                                            for (int k = 0; k < c.length; k++)
                                            {
                                                // Every matching input or textarea gets the same
                                                // value, and its name is compared again so only
                                                // elements whose name equals the configured key
                                                // exactly are written.
                                                o = c.item(afd.ids[j], k);
                                                if (o != null)
                                                {
                                                    if (o.GetType().Equals(typeof(mshtml.HTMLInputElementClass)))
                                                    {
                                                        mshtml.IHTMLInputElement inp = o as mshtml.IHTMLInputElement;
                                                        if (inp.name == name)
                                                        {
                                                            inp.value = afd.values[j];
                                                        }
                                                    }
                                                    else if (o.GetType().Equals(typeof(mshtml.HTMLTextAreaElementClass)))
                                                    {
                                                        mshtml.IHTMLTextAreaElement ta = o as mshtml.IHTMLTextAreaElement;
                                                        if (ta.name == name)
                                                        {
                                                            ta.value = afd.values[j];
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        addin.Err("Unknown type(100): i: " + i + ", j:" + j + ", type: " + afd.types[j]);
                                        break;
                                }
                            }
                            catch (Exception)
                            {
                                // A failing field is logged and the loop moves on to the next
                                // field of the same rule.
                                addin.Err("There was an error(101). i: " + i + ", j:" + j);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    addin.Err("There was an error(102). i: " + i);
                }
            }


        }

        #region registry functions
        /// <summary>
        /// Reads the rule set from the add-in's registry key and replaces afds; it returns false,
        /// keeping the previous rules, if the key is missing or reading throws.
        /// </summary>
        private bool GetSettings()
        {
            // This local list shadows the afds field, which is assigned only after every rule has
            // been read.
            List<AutoFillData> afds = new List<AutoFillData>();

            RegistryKey addinRegKey = addin.regKey;

            try
            {
                if (addinRegKey == null)
                {
                    throw new Exception("Addin reg key is null!");
                }

                // we want to enumerate all the forms we can find in a top-down
                // approach. since we get them from the reghive in reverse order
                // it is only sane that we use the index we have available right now.

                for (int count = (int)addin.GetRegVal("count", 0); count > 0; count--)
                {
                    // Rule n uses the values n_url and n_count, plus n_m_id, n_m_value and
                    // n_m_type for each field m from n_count down to 1; with count 2, rule 2 is
                    // read before rule 1.
                    string url = (string)addin.GetRegVal(count + "_url", null);
                    int objCount = (int)addin.GetRegVal(count + "_count", 0);

                    // A rule without a URL or with zero fields is skipped with warning 98 and does
                    // not stop the other rules.
                    if (url == null || url.Length == 0 || objCount == 0)
                    {
                        addin.Warn("There was an error(98) - either _url or _count was null. This means you are either missing '" + count + "_url' or '" + count + "_count'");
                        continue;
                    }

                    // we got all the settings, put them into arrays
                    List<string> ids = new List<string>();
                    List<int> types = new List<int>();
                    List<string> values = new List<string>();
                    // iterate over the different entries for fields
                    for (; objCount > 0; objCount--)
                    {
                        // default
                        string id = (string)addin.GetRegVal(count + "_" + objCount + "_id", null);
                        string value = (string)addin.GetRegVal(count + "_" + objCount + "_value", null);
                        // A missing type defaults to 0, the lookup by id.
                        int type = (int)addin.GetRegVal(count + "_" + objCount + "_type", 0);


                        // A field lacking an id or value is skipped with warning 99; the rule
                        // keeps its other fields, stored in reverse field order.
                        if (id == null || value == null)
                        {
                            addin.Warn("There was an error(99) - either id or value was null. This means you are either missing '" + count + "_" + objCount + "_id' or '" + count + "_" + objCount + "_value'");
                            continue;
                        }

                        // put into list
                        ids.Add(id);
                        types.Add(type);
                        values.Add(value);
                    }

                    // Building the entry compiles the URL regex; an invalid pattern throws, and
                    // only that rule is dropped with an error.
                    try
                    {
                        // create new addata entry
                        AutoFillData afd = new AutoFillData(url, ids.ToArray(), types.ToArray(), values.ToArray());
                        afds.Add(afd);
                    }
                    catch (Exception)
                    {
                        addin.Err("Failed to create AutoFillData entry. Regex could probably not compile.");
                    }
                }

                // convert list to array
                this.afds = afds.ToArray();
            }
            catch (Exception e)
            {
                // Any other exception, such as the null key above, ends loading and leaves the
                // afds field unchanged.
                addin.Err("GetSettings failed.\n\n" + e.Message);
                return false;
            }
            return true;
        }
        #endregion
    }
}
