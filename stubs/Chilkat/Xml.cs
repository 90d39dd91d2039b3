// Stand-in for Chilkat's Xml class (not served by any registry here), over System.Xml.Linq.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Chilkat {
    /// <summary>An XML element: the document's root once a file is loaded.</summary>
    public class Xml {
        XElement element;
        public Xml() : this(new XElement("root")) { }
        Xml(XElement element) { this.element = element; }
        static Xml Wrap(XElement element) => element == null ? null : new Xml(element);

        /// <summary>False when the file does not exist.</summary>
        public bool LoadXmlFile(string path) {
            if (!File.Exists(path)) return false;
            element = XDocument.Load(path).Root;
            return true;
        }
        public Xml FindChild(string tag) => Wrap(element.Elements().FirstOrDefault(e => e.Name.LocalName == tag));
        public Xml GetChildWithAttr(string tag, string attrName, string attrValue) =>
            Wrap(element.Elements(tag).FirstOrDefault(e => (string)e.Attribute(attrName) == attrValue));
        public Xml NewChild(string tag, string content) {
            var child = new XElement(tag, content);
            element.Add(child);
            return new Xml(child);
        }
        public bool AddAttribute(string name, string value) {
            element.Add(new XAttribute(name, value));
            return true;
        }
        public string GetXml() => element.ToString();
        public bool SaveXml(string path) {
            (element.Document ?? new XDocument(element)).Save(path);
            return true;
        }
    }
}
