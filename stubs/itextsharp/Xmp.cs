// Stand-in for iText 5's XMP toolkit (iTextSharp.xmp: XmpMetaParser, IXmpMeta, IXmpProperty), as far as the library
// calls it: reading a simple property of XMP metadata. Own code on System.Xml (LGPLv2.Core has no XMP parser).
using System.IO;
using System.Linq;
using System.Xml;
using iTextSharp.xmp.options;
using iTextSharp.xmp.properties;

namespace iTextSharp.xmp
{
    public interface IXmpMeta
    {
        IXmpProperty GetProperty(string schemaNs, string propName);
    }
}

namespace iTextSharp.xmp.properties
{
    public interface IXmpProperty
    {
        string Value { get; }
    }
}

namespace iTextSharp.xmp.options
{
    public class ParseOptions
    {
    }
}

namespace iTextSharp.xmp.impl
{
    public static class XmpMetaParser
    {
        public static IXmpMeta Parse(byte[] buffer, ParseOptions options)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(new MemoryStream(buffer));
            return new XmpMeta(doc);
        }

        private class XmpMeta : IXmpMeta
        {
            private readonly XmlDocument doc;

            public XmpMeta(XmlDocument doc)
            {
                this.doc = doc;
            }

            // A simple property stands in an rdf:Description either as an attribute or as a child element.
            public IXmpProperty GetProperty(string schemaNs, string propName)
            {
                string local = propName.Substring(propName.IndexOf(':') + 1);
                foreach (XmlElement description in doc.GetElementsByTagName("Description", "http://www.w3.org/1999/02/22-rdf-syntax-ns#"))
                {
                    string value = description.GetAttributeNode(local, schemaNs)?.Value
                                   ?? description.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == local && e.NamespaceURI == schemaNs)?.InnerText;
                    if (value != null)
                    {
                        return new XmpProperty { Value = value };
                    }
                }

                return null;
            }
        }

        private class XmpProperty : IXmpProperty
        {
            public string Value { get; set; }
        }
    }
}
