// Stand-in for the browser control's document model (namespace mshtml). Not a browser: the
// document keeps the page's input and textarea fields (id, name, value or text) and its iframes'
// addresses, read from the page's HTML.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace mshtml
{
    public interface IHTMLInputElement
    {
        string name { get; set; }
        string value { get; set; }
    }

    public interface IHTMLTextAreaElement
    {
        string name { get; set; }
        string value { get; set; }
    }

    public abstract class HTMLFieldElement
    {
        public string id { get; set; }
        public string name { get; set; }
        public string value { get; set; }
    }

    public class HTMLInputElementClass : HTMLFieldElement, IHTMLInputElement { }

    public class HTMLTextAreaElementClass : HTMLFieldElement, IHTMLTextAreaElement { }

    public interface IHTMLElementCollection
    {
        int length { get; }
        object item(object name, object index);
    }

    public interface IHTMLDocument3
    {
        object getElementById(string v);
        IHTMLElementCollection getElementsByName(string v);
    }

    class HTMLElementCollection : IHTMLElementCollection
    {
        readonly List<HTMLFieldElement> elements;

        public HTMLElementCollection(List<HTMLFieldElement> elements) { this.elements = elements; }

        public int length { get { return elements.Count; } }

        // The index-th element of the given name.
        public object item(object name, object index)
        {
            return elements.Where(e => e.name == (string)name).ElementAtOrDefault((int)index);
        }
    }

    public class HTMLDocumentClass : IHTMLDocument3
    {
        static readonly Regex tag = new Regex(@"<(input|iframe)\b([^>]*)>|<textarea\b([^>]*)>(.*?)</textarea\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex attribute = new Regex(@"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))");

        public readonly List<HTMLFieldElement> fields = new List<HTMLFieldElement>();
        public readonly List<string> frameSources = new List<string>();

        /// <summary>
        /// A real HTMLDocumentClass has no constructor taking HTML and no fields or frameSources
        /// members. This stub keeps only what its regex finds.
        /// </summary>
        public HTMLDocumentClass(string html)
        {
            foreach (Match m in tag.Matches(html))
            {
                if (m.Groups[1].Value.ToLower() == "iframe")
                {
                    frameSources.Add(Attribute(m.Groups[2].Value, "src"));
                    continue;
                }
                HTMLFieldElement field;
                if (m.Groups[1].Success)
                    field = new HTMLInputElementClass { value = Attribute(m.Groups[2].Value, "value") ?? "" };
                else
                    field = new HTMLTextAreaElementClass { value = WebUtility.HtmlDecode(m.Groups[4].Value) };
                string attributes = m.Groups[2].Value + m.Groups[3].Value;
                field.id = Attribute(attributes, "id");
                field.name = Attribute(attributes, "name");
                fields.Add(field);
            }
        }

        static string Attribute(string attributes, string name)
        {
            foreach (Match m in attribute.Matches(attributes))
            {
                if (m.Groups[1].Value.ToLower() == name)
                    return WebUtility.HtmlDecode(m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value);
            }
            return null;
        }

        public object getElementById(string v)
        {
            return fields.FirstOrDefault(e => e.id == v);
        }

        public IHTMLElementCollection getElementsByName(string v)
        {
            return new HTMLElementCollection(fields.Where(e => e.name == v).ToList());
        }
    }
}
