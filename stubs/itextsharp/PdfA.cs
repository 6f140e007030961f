// Stand-in for iText 5's pdfa add-on (PdfAStamper, PdfACopy). iTextSharp.LGPLv2.Core knows no PDF/A, so these
// hand the writing on to its stamper and copy and keep the document's PDF/A identification: the XMP pdfaid part
// and conformance of the level asked for, and (PdfACopy) the output intent of the copied document.
// PdfAStamper is declared in iTextSharp.text.pdf, where Embedding.cs and Signing.cs name it with no pdfa using.
extern alias lgpl;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;
using itextsharp.pdfa.iTextSharp.text.pdf;
using L = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public class PdfAStamper : PdfStamper
    {
        private readonly PdfAConformanceLevel level;

        public PdfAStamper(PdfReader reader, Stream os, char pdfVersion, bool append, PdfAConformanceLevel conformanceLevel)
            : this(reader, new L.PdfStamper(reader.R, os, pdfVersion, append), conformanceLevel)
        {
        }

        private PdfAStamper(PdfReader reader, L.PdfStamper stamper, PdfAConformanceLevel conformanceLevel) : base(reader, stamper)
        {
            level = conformanceLevel;
        }

        public static PdfAStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append, PdfAConformanceLevel conformanceLevel) =>
            new PdfAStamper(reader, L.PdfStamper.CreateSignature(reader.R, os, pdfVersion, tempFile, append), conformanceLevel);

        internal override void BeforeClose()
        {
            byte[] metadata = Reader.Metadata;
            byte[] identified = PdfAIdentification.Apply(metadata, level);
            if (identified != metadata)
            {
                S.XmpMetadata = identified;
            }
        }
    }

}

namespace itextsharp.pdfa.iTextSharp.text.pdf
{
    public class PdfACopy : PdfCopy
    {
        public PdfACopy(Document document, Stream os, PdfAConformanceLevel conformanceLevel) : base(document, os, conformanceLevel)
        {
        }
    }

    /// <summary>Writes the pdfaid part and conformance of a PDF/A level into XMP metadata.</summary>
    internal static class PdfAIdentification
    {
        private const string PdfAId = "http://www.aiim.org/pdfa/ns/id/";
        private const string Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";

        /// <summary>Gives the metadata itself if it already names the level, else a copy that does.</summary>
        internal static byte[] Apply(byte[] xmp, PdfAConformanceLevel level)
        {
            string name = level.ToString();
            string part = name.Substring(6, 1), conformance = name.Substring(7, 1);
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            if (xmp != null)
            {
                doc.Load(new MemoryStream(xmp));
            }
            else
            {
                doc.LoadXml($"<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"{Rdf}\"/></x:xmpmeta>");
            }

            XmlElement[] descriptions = doc.GetElementsByTagName("Description", Rdf).Cast<XmlElement>().ToArray();
            if (Value(descriptions, "part") == part && Value(descriptions, "conformance") == conformance)
            {
                return xmp;
            }

            foreach (XmlElement description in descriptions)
            {
                foreach (XmlNode old in description.Attributes.Cast<XmlNode>().Concat(description.ChildNodes.Cast<XmlNode>()).Where(n => n.NamespaceURI == PdfAId).ToList())
                {
                    if (old is XmlAttribute attribute)
                    {
                        description.Attributes.Remove(attribute);
                    }
                    else
                    {
                        description.RemoveChild(old);
                    }
                }
            }

            XmlElement added = doc.CreateElement("rdf", "Description", Rdf);
            foreach ((string prefix, string local, string ns, string value) in new[] { ("rdf", "about", Rdf, string.Empty), ("pdfaid", "part", PdfAId, part), ("pdfaid", "conformance", PdfAId, conformance) })
            {
                added.Attributes.Append(doc.CreateAttribute(prefix, local, ns)).Value = value;
            }

            doc.GetElementsByTagName("RDF", Rdf)[0].AppendChild(added);
            return Encoding.UTF8.GetBytes(doc.OuterXml);
        }

        private static string Value(XmlElement[] descriptions, string name) =>
            descriptions.Select(d => d.GetAttributeNode(name, PdfAId)?.Value ?? d.GetElementsByTagName(name, PdfAId).Cast<XmlNode>().FirstOrDefault()?.InnerText)
                .FirstOrDefault(v => v != null);
    }
}
