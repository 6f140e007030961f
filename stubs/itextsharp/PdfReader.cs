// Stand-in for iTextSharp 5's PdfReader, AcroFields and XfaForm, as far as the library calls them. They hand the
// work on to iTextSharp.LGPLv2.Core's PdfReader and AcroFields, and give the results in iText 5's shapes.
extern alias lgpl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using iTextSharp.text.exceptions;
using L = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        internal readonly L.PdfReader R;

        // The bytes and password stay at hand for the text and content parser (parser.PdfTextExtractor).
        internal readonly byte[] Bytes;
        internal readonly byte[] Password;
        private AcroFields acroFields;
        private UglyToad.PdfPig.PdfDocument parsed;

        public PdfReader(byte[] pdf) : this(pdf, null)
        {
        }

        public PdfReader(byte[] pdf, byte[] ownerPassword)
        {
            Bytes = pdf;
            Password = ownerPassword;
            try
            {
                R = new L.PdfReader(pdf, ownerPassword);
            }
            catch (L.BadPasswordException e)
            {
                throw new BadPasswordException(e.Message);
            }
            catch (IOException e)
            {
                throw new InvalidPdfException(e.Message);
            }
        }

        public static bool unethicalreading
        {
            get => L.PdfReader.AllowOpenWithFullPermissions;
            set => L.PdfReader.AllowOpenWithFullPermissions = value;
        }

        public int NumberOfPages => R.NumberOfPages;

        public AcroFields AcroFields => acroFields ?? (acroFields = new AcroFields(R.AcroFields) { Document = Bytes });

        public PdfDictionary Catalog => new PdfDictionary(R.Catalog);

        public byte[] Metadata => R.Metadata;

        public long Permissions => R.Permissions;

        public bool IsOpenedWithFullPermissions => R.IsOpenedWithFullPermissions;

        public Dictionary<string, string> Info => new Dictionary<string, string>(R.Info);

        public bool IsEncrypted() => R.IsEncrypted();

        public Rectangle GetPageSize(int index) => new Rectangle(R.GetPageSize(index));

        public Rectangle GetPageSizeWithRotation(int index) => new Rectangle(R.GetPageSizeWithRotation(index));

        public int GetPageRotation(int index) => R.GetPageRotation(index);

        public Rectangle GetCropBox(int index) => new Rectangle(R.GetCropBox(index));

        public PdfDictionary GetPageN(int pageNum) => new PdfDictionary(R.GetPageN(pageNum));

        public void SelectPages(string ranges) => R.SelectPages(ranges);

        // The same document read by PdfPig, for text and content positions (parser namespace).
        internal UglyToad.PdfPig.Content.Page GetParsedPage(int pageNumber)
        {
            UglyToad.PdfPig.ParsingOptions options = new UglyToad.PdfPig.ParsingOptions { Password = Password == null ? null : System.Text.Encoding.ASCII.GetString(Password) };
            return (parsed ?? (parsed = UglyToad.PdfPig.PdfDocument.Open(Bytes, options))).GetPage(pageNumber);
        }

        public void Dispose()
        {
            parsed?.Dispose();
            R.Close();
        }
    }

    public class AcroFields
    {
        public const int FIELD_TYPE_CHECKBOX = 2;
        public const int FIELD_TYPE_RADIOBUTTON = 3;
        public const int FIELD_TYPE_TEXT = 4;
        public const int FIELD_TYPE_LIST = 5;
        public const int FIELD_TYPE_COMBO = 6;
        public const int FIELD_TYPE_SIGNATURE = 7;

        internal readonly L.AcroFields A;

        // The bytes of the read document, for the signatures LGPLv2.Core cannot read (ECDSA).
        internal byte[] Document;

        internal AcroFields(L.AcroFields a)
        {
            A = a;
        }

        /// <summary>
        /// Builds a new dictionary of new wrappers on every call, so adding or removing entries in
        /// it does not reach the form, unlike iText 5, which hands out its own dictionary.
        /// </summary>
        public IDictionary<string, Item> Fields => A.Fields.ToDictionary(f => f.Key, f => new Item(f.Value));

        public bool GenerateAppearances
        {
            get => A.GenerateAppearances;
            set => A.GenerateAppearances = value;
        }

        public XfaForm Xfa => new XfaForm(A.Xfa);

        public string GetField(string name) => A.GetField(name);

        public Item GetFieldItem(string name) => A.GetFieldItem(name) is L.AcroFields.Item item ? new Item(item) : null;

        public int GetFieldType(string fieldName) => A.GetFieldType(fieldName);

        public string[] GetAppearanceStates(string fieldName) => A.GetAppearanceStates(fieldName);

        // LGPL's SetField makes the field's appearance whenever GenerateAppearances is on (the default).
        public bool SetField(string name, string value, bool saveAppearance) => A.SetField(name, value);

        public bool SetField(string name, string value) => A.SetField(name, value);

        public bool SetFieldProperty(string field, string name, int value, int[] inst) => A.SetFieldProperty(field, name, value, inst);

        public PushbuttonField GetNewPushbuttonFromField(string field) => A.GetNewPushbuttonFromField(field) is L.PushbuttonField button ? new PushbuttonField(button) : null;

        public bool ReplacePushbuttonField(string field, PdfFormField button) => A.ReplacePushbuttonField(field, (L.PdfFormField)button.O);

        public bool RemoveField(string name) => A.RemoveField(name);

        public List<string> GetSignatureNames() => A.GetSignatureNames().ToList();

        public bool SignatureCoversWholeDocument(string name) => A.SignatureCoversWholeDocument(name);

        public security.PdfPKCS7 VerifySignature(string name)
        {
            try
            {
                return new security.PdfPKCS7(A.VerifySignature(name)) { Contents = A.GetSignatureDictionary(name).GetAsString(L.PdfName.Contents).GetOriginalBytes() };
            }
            catch (Exception) when (Document != null && security.PdfPKCS7.ReadEcdsa(A.GetSignatureDictionary(name), Document) is security.PdfPKCS7 ecdsa)
            {
                return ecdsa;
            }
        }

        public PdfDictionary GetSignatureDictionary(string name) => (PdfDictionary)PdfObject.Wrap(A.GetSignatureDictionary(name));

        // LGPL gives the positions as groups of five numbers: page, llx, lly, urx, ury.
        public IList<FieldPosition> GetFieldPositions(string name)
        {
            // When LGPL gives no positions (null), the result is an empty list, where iText 5
            // gives null for a field it does not have; a trailing group of fewer than five numbers
            // is dropped, and p = {1, 10, 20, 110, 40} gives one position on page 1 from (10, 20)
            // to (110, 40).
            float[] p = A.GetFieldPositions(name);
            List<FieldPosition> result = new List<FieldPosition>();
            for (int i = 0; p != null && i + 4 < p.Length; i += 5)
            {
                result.Add(new FieldPosition { page = (int)p[i], position = new Rectangle(p[i + 1], p[i + 2], p[i + 3], p[i + 4]) });
            }

            return result;
        }

        public class FieldPosition
        {
            public int page;
            public Rectangle position;
        }

        public class Item
        {
            internal readonly L.AcroFields.Item I;

            internal Item(L.AcroFields.Item item)
            {
                I = item;
            }

            public int GetPage(int idx) => I.GetPage(idx);

            public int GetTabOrder(int idx) => I.GetTabOrder(idx);

            public PdfDictionary GetValue(int idx) => new PdfDictionary(I.GetValue(idx));

            public PdfDictionary GetWidget(int idx) => new PdfDictionary(I.GetWidget(idx));
        }
    }

    public class XfaForm
    {
        private const string DataNamespace = "http://www.xfa.org/schema/xfa-data/1.0/";
        private readonly L.XfaForm x;

        internal XfaForm(L.XfaForm xfa)
        {
            x = xfa;
        }

        // Puts the given XML as the form's data (xfa:datasets/xfa:data, both made when missing); the stamper writes the XFA on closing.
        public void FillXfaForm(XmlNode node)
        {
            XmlDocument dom = x.DomDocument;
            XmlNode datasets = x.DatasetsNode ?? dom.DocumentElement.AppendChild(dom.CreateElement("xfa", "datasets", DataNamespace));
            XmlNode data = datasets.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.LocalName == "data" && n.NamespaceURI == DataNamespace);
            if (data == null)
            {
                data = datasets.AppendChild(dom.CreateElement("xfa", "data", DataNamespace));
            }

            data.RemoveAll();
            data.AppendChild(dom.ImportNode(node is XmlDocument doc ? doc.DocumentElement : node, true));
            x.Changed = true;
        }
    }
}
