// Stand-in for iTextSharp 5's writing side (PdfStamper, PdfWriter, PdfCopy, PdfContentByte, BaseFont, PdfEncryptor,
// PdfSignatureAppearance and the form field builders), as far as the library calls it. Each class wraps its
// iTextSharp.LGPLv2.Core counterpart and hands the work on; PdfCopy's AddDocument/SetMergeFields (absent there)
// and PdfACopy's PDF/A identification are done by Copy, a subclass of LGPL's PdfCopy.
extern alias lgpl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using itextsharp.pdfa.iTextSharp.text.pdf;
using L = lgpl::iTextSharp.text.pdf;
using LT = lgpl::iTextSharp.text;
using LU = lgpl::System.util;

namespace iTextSharp.text.pdf
{
    public enum PdfAConformanceLevel
    {
        PDF_A_1A,
        PDF_A_1B,
        PDF_A_2A,
        PDF_A_2B,
        PDF_A_3A,
        PDF_A_3B
    }

    public class PdfStamper : IDisposable
    {
        internal readonly L.PdfStamper S;
        public readonly PdfReader Reader;
        private AcroFields acroFields;
        private PdfSignatureAppearance appearance;
        private bool closed;

        public PdfStamper(PdfReader reader, Stream os) : this(reader, new L.PdfStamper(reader.R, os))
        {
        }

        public PdfStamper(PdfReader reader, Stream os, char pdfVersion, bool append) : this(reader, new L.PdfStamper(reader.R, os, pdfVersion, append))
        {
        }

        internal PdfStamper(PdfReader reader, L.PdfStamper stamper)
        {
            Reader = reader;
            S = stamper;
        }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append) =>
            new PdfStamper(reader, L.PdfStamper.CreateSignature(reader.R, os, pdfVersion, tempFile, append));

        public AcroFields AcroFields => acroFields ?? (acroFields = new AcroFields(S.AcroFields));

        public PdfSignatureAppearance SignatureAppearance => appearance ?? (appearance = new PdfSignatureAppearance(S.SignatureAppearance));

        public PdfWriter Writer => new PdfWriter(S.Writer, null);

        public bool FormFlattening { set => S.FormFlattening = value; }

        /// <summary>
        /// Write-only here, where iText 5 also lets the dictionary be read back.
        /// </summary>
        public Dictionary<string, string> MoreInfo { set => S.MoreInfo = new LU.NullValueDictionary<string, string>(value); }

        public PdfContentByte GetOverContent(int pageNum) => new PdfContentByte(S.GetOverContent(pageNum));

        public PdfContentByte GetUnderContent(int pageNum) => new PdfContentByte(S.GetUnderContent(pageNum));

        public void AddAnnotation(PdfAnnotation annot, int page) => S.AddAnnotation((L.PdfAnnotation)annot.O, page);

        public void InsertPage(int pageNumber, Rectangle mediabox) => S.InsertPage(pageNumber, mediabox.R);

        public bool PartialFormFlattening(string name) => S.PartialFormFlattening(name);

        public void SetFullCompression() => S.SetFullCompression();

        // Has the changed object written again in append mode; LGPLv2.Core keeps this member to itself.
        public void MarkUsed(PdfObject obj) => typeof(L.PdfStamperImp).GetMethod("MarkUsed", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(L.PdfObject) }, null)
            .Invoke(S.Writer, new object[] { obj.O });

        public void Close()
        {
            if (!closed)
            {
                closed = true;
                BeforeClose();
                S.Close();
            }
        }

        internal virtual void BeforeClose()
        {
        }

        public void Dispose() => Close();
    }

    public class PdfWriter : IDisposable
    {
        public const int ALLOW_PRINTING = 4 | 2048;
        public const int ALLOW_MODIFY_CONTENTS = 8;
        public const int ALLOW_COPY = 16;
        public const int ALLOW_MODIFY_ANNOTATIONS = 32;
        public const int ALLOW_FILL_IN = 256;
        public const int ALLOW_SCREENREADERS = 512;
        public const int ALLOW_ASSEMBLY = 1024;
        public const int ALLOW_DEGRADED_PRINTING = 4;

        internal readonly L.PdfWriter W;
        private readonly Document document;

        internal PdfWriter(L.PdfWriter writer, Document document)
        {
            W = writer;
            this.document = document;
        }

        public static PdfWriter GetInstance(Document document, Stream os) => new PdfWriter(L.PdfWriter.GetInstance(document.D, os), document);

        public PdfContentByte DirectContent => new PdfContentByte(W.DirectContent);

        public PdfIndirectObject AddToBody(PdfObject obj, bool inObjStm) => new PdfIndirectObject(W.AddToBody(obj.O, inObjStm));

        public PdfDictionary ExtraCatalog => new PdfDictionary(W.ExtraCatalog);

        public byte[] XmpMetadata
        {
            get => W.XmpMetadata;
            set => W.XmpMetadata = value;
        }

        public void CreateXmpMetadata() => W.CreateXmpMetadata();

        public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber) => new PdfImportedPage(W.GetImportedPage(reader.R, pageNumber));

        // As in iText 5, disposing the writer of an open document finishes the document.
        public void Dispose() => document?.Close();
    }

    public class PdfCopy : PdfWriter
    {
        public PdfCopy(Document document, Stream os) : this(document, os, null)
        {
        }

        internal PdfCopy(Document document, Stream os, PdfAConformanceLevel? level) : base(new Copy(document.D, os, level), document)
        {
        }

        private Copy C => (Copy)W;

        public void AddPage(PdfImportedPage iPage) => C.AddPage((L.PdfImportedPage)iPage.C);

        public void AddDocument(PdfReader reader) => C.AddDocument(reader.R);

        public void SetMergeFields() => C.MergeFields = true;

        public void FreeReader(PdfReader reader) => C.FreeReader(reader.R);
    }

    /// <summary>LGPL's PdfCopy with iText 5's AddDocument and merged form fields, and the PDF/A identification of a PdfACopy.</summary>
    internal class Copy : L.PdfCopy
    {
        internal bool MergeFields;
        private readonly PdfAConformanceLevel? level;
        private readonly L.PdfDictionary form = new L.PdfDictionary();
        private readonly L.PdfArray fields = new L.PdfArray();
        private bool intentsCopied;
        private bool finished;

        public Copy(LT.Document document, Stream os, PdfAConformanceLevel? level) : base(document, os)
        {
            this.level = level;
        }

        public void AddDocument(L.PdfReader reader)
        {
            for (int i = 1; i <= reader.NumberOfPages; i++)
            {
                AddPage(GetImportedPage(reader, i));
            }

            // The copied pages already carry the widgets; the form's field roots are copied with the same
            // references, and the first document's default resources and appearance serve the merged form.
            L.PdfDictionary source = reader.Catalog.GetAsDict(L.PdfName.Acroform);
            L.PdfArray roots = source?.GetAsArray(L.PdfName.Fields);
            if (MergeFields && roots != null && reader.NumberOfPages > 0)
            {
                for (int i = 0; i < roots.Size; i++)
                {
                    // The roots of each document are appended side by side, so fields of the same
                    // name from two documents stay separate fields, where iText 5 merges them into
                    // one.
                    fields.Add(CopyObject(roots[i]));
                }

                foreach (L.PdfName key in new[] { L.PdfName.Dr, L.PdfName.Da })
                {
                    if (form.Get(key) == null && source.Get(key) != null)
                    {
                        form.Put(key, CopyObject(source.Get(key)));
                    }
                }
            }
        }

        public override L.PdfImportedPage GetImportedPage(L.PdfReader reader, int pageNumber)
        {
            L.PdfImportedPage page = base.GetImportedPage(reader, pageNumber);
            if (level != null && !intentsCopied && reader.Catalog.Get(L.PdfName.Outputintents) is L.PdfObject intents)
            {
                ExtraCatalog.Put(L.PdfName.Outputintents, CopyObject(intents));
                intentsCopied = true;
            }

            return page;
        }

        public override void Close()
        {
            if (!finished && open)
            {
                finished = true;
                if (fields.Size > 0)
                {
                    form.Put(L.PdfName.Fields, fields);
                    ExtraCatalog.Put(L.PdfName.Acroform, AddToBody(form).IndirectReference);
                }

                // Only the PDF/A identification is written into the XMP and nothing is checked,
                // unlike iText 5's PdfACopy, which checks the copied content for conformance and
                // throws on a breach.
                if (level != null)
                {
                    if (XmpMetadata == null)
                    {
                        CreateXmpMetadata();
                    }

                    XmpMetadata = PdfAIdentification.Apply(XmpMetadata, level.Value);
                }
            }

            base.Close();
        }
    }

    public class PdfContentByte
    {
        internal readonly L.PdfContentByte C;

        internal PdfContentByte(L.PdfContentByte content)
        {
            C = content;
        }

        public void BeginText() => C.BeginText();

        public void EndText() => C.EndText();

        public void SetFontAndSize(BaseFont bf, float size) => C.SetFontAndSize(bf.F, size);

        public void SetTextMatrix(float x, float y) => C.SetTextMatrix(x, y);

        public void MoveText(float x, float y) => C.MoveText(x, y);

        public void ShowText(string text) => C.ShowText(text);

        public void SaveState() => C.SaveState();

        public void RestoreState() => C.RestoreState();

        public void SetColorFill(BaseColor color) => C.SetColorFill(color.C);

        public void AddImage(Image image) => C.AddImage(image.I);

        public void AddTemplate(PdfTemplate template, float x, float y) => C.AddTemplate((L.PdfTemplate)template.C, x, y);

        public void AddTemplate(PdfTemplate template, float a, float b, float c, float d, float e, float f) => C.AddTemplate((L.PdfTemplate)template.C, a, b, c, d, e, f);

        public void SetGState(PdfGState gstate) => C.SetGState(gstate.G);

        public PdfAppearance CreateAppearance(float width, float height) => new PdfAppearance(C.CreateAppearance(width, height));
    }

    public class PdfTemplate : PdfContentByte
    {
        internal PdfTemplate(L.PdfTemplate template) : base(template)
        {
        }
    }

    public class PdfImportedPage : PdfTemplate
    {
        internal PdfImportedPage(L.PdfImportedPage page) : base(page)
        {
        }
    }

    public class BaseFont
    {
        public const string HELVETICA = "Helvetica";
        public const string TIMES_ROMAN = "Times-Roman";
        public const string CP1252 = "Cp1252";
        public const string IDENTITY_H = "Identity-H";
        public const bool EMBEDDED = true;
        public const bool NOT_EMBEDDED = false;
        public const bool CACHED = true;

        internal readonly L.BaseFont F;

        private BaseFont(L.BaseFont font)
        {
            F = font;
        }

        public static BaseFont CreateFont(string name, string encoding, bool embedded) => new BaseFont(L.BaseFont.CreateFont(name, encoding, embedded));

        public static BaseFont CreateFont(string name, string encoding, bool embedded, bool cached, byte[] ttfAfm, byte[] pfb) =>
            new BaseFont(L.BaseFont.CreateFont(name, encoding, embedded, cached, ttfAfm, pfb));
    }

    public static class PdfEncryptor
    {
        public static void Encrypt(PdfReader reader, Stream os, bool strength, string userPassword, string ownerPassword, int permissions) =>
            L.PdfEncryptor.Encrypt(reader.R, os, strength, userPassword, ownerPassword, permissions);

        public static void Encrypt(PdfReader reader, Stream os, int type, string userPassword, string ownerPassword, int permissions) =>
            L.PdfEncryptor.Encrypt(reader.R, os, type, userPassword, ownerPassword, permissions);

        public static bool IsFillInAllowed(int permissions) => L.PdfEncryptor.IsFillInAllowed(permissions);
    }

    public class PdfSignatureAppearance
    {
        internal readonly L.PdfSignatureAppearance A;

        internal PdfSignatureAppearance(L.PdfSignatureAppearance appearance)
        {
            // iText 5 draws only the layers n0 and n2 (LGPLv2.Core also the old status layers n1, n3 and n4).
            A = appearance;
            A.Acro6Layers = true;
        }

        private Image graphic;
        private RenderingMode mode;

        public string Reason
        {
            get => A.Reason;
            set => A.Reason = value;
        }

        /// <summary>
        /// Location and Contact are read-only here, as is SignDate, while iText 5 lets all three be
        /// set.
        /// </summary>
        public string Location => A.Location;

        public string Contact => A.Contact;

        public DateTime SignDate => A.SignDate;

        public PdfDictionary CryptoDictionary { set => A.CryptoDictionary = value.D; }

        // The certificate named in the appearance's text (LGPLv2.Core keeps it in the chain set with SetCrypto).
        public Org.BouncyCastle.X509.X509Certificate Certificate
        {
            set => A.SetCrypto(null, new[] { security.Bc.ToBc2(value) }, null, A.Filter ?? L.PdfSignatureAppearance.SelfSigned);
        }

        public ISignatureEvent SignatureEvent { set => A.SignatureEvent = value == null ? null : new SignatureEventOf(value); }

        // LGPLv2.Core has no graphic-only mode: there the graphic is the background image of an empty description.
        public Image SignatureGraphic
        {
            set
            {
                graphic = value;
                ApplyGraphic();
            }
        }

        public RenderingMode SignatureRenderingMode
        {
            set
            {
                mode = value;
                ApplyGraphic();
            }
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName) => A.SetVisibleSignature(pageRect.R, page, fieldName);

        private void ApplyGraphic()
        {
            if (mode == RenderingMode.GRAPHIC)
            {
                A.Render = L.PdfSignatureAppearance.SignatureRender.Description;
                A.Image = graphic?.I;
                A.Layer2Text = string.Empty;
            }
            else
            {
                A.Render = (L.PdfSignatureAppearance.SignatureRender)(int)mode;
                A.SignatureGraphic = graphic?.I;
            }
        }

        public void PreClose(Dictionary<PdfName, int> exclusionSizes)
        {
            LU.NullValueDictionary<L.PdfName, int> sizes = new LU.NullValueDictionary<L.PdfName, int>();
            foreach (KeyValuePair<PdfName, int> size in exclusionSizes)
            {
                sizes[size.Key.Name] = size.Value;
            }

            A.PreClose(sizes);
        }

        public Stream GetRangeStream() => A.RangeStream;

        public interface ISignatureEvent
        {
            void GetSignatureDictionary(PdfDictionary sig);
        }

        public enum RenderingMode
        {
            DESCRIPTION,
            NAME_AND_DESCRIPTION,
            GRAPHIC_AND_DESCRIPTION,
            GRAPHIC
        }

        private class SignatureEventOf : L.PdfSignatureAppearance.ISignatureEvent
        {
            private readonly ISignatureEvent signatureEvent;

            public SignatureEventOf(ISignatureEvent signatureEvent)
            {
                this.signatureEvent = signatureEvent;
            }

            public void GetSignatureDictionary(L.PdfDictionary sig) => signatureEvent.GetSignatureDictionary(new PdfDictionary(sig));
        }
    }

    public class PdfAnnotation : PdfDictionary
    {
        public const int FLAGS_PRINT = L.PdfAnnotation.FLAGS_PRINT;
        public const int FLAGS_NOZOOM = L.PdfAnnotation.FLAGS_NOZOOM;
        public const int FLAGS_NOROTATE = L.PdfAnnotation.FLAGS_NOROTATE;

        internal PdfAnnotation(L.PdfAnnotation annotation) : base(annotation)
        {
        }

        public static PdfAnnotation CreateText(PdfWriter writer, Rectangle rect, string title, string contents, bool open, string icon) =>
            new PdfAnnotation(L.PdfAnnotation.CreateText(writer.W, rect.R, title, contents, open, icon));

        public int Flags { set => ((L.PdfAnnotation)O).Flags = value; }

        public void SetAppearance(PdfName ap, PdfTemplate template) => ((L.PdfAnnotation)O).SetAppearance(ap.Name, (L.PdfTemplate)template.C);
    }

    public class PdfFormField : PdfAnnotation
    {
        public const int FF_READ_ONLY = 1;

        internal PdfFormField(L.PdfFormField field) : base(field)
        {
        }

        public int SetFieldFlags(int flags) => ((L.PdfFormField)O).SetFieldFlags(flags);
    }

    public abstract class BaseField
    {
        public const int MULTILINE = 4096;

        internal readonly L.BaseField F;

        internal BaseField(L.BaseField field)
        {
            F = field;
        }

        public string FieldName => F.FieldName;

        public BaseFont Font { set => F.Font = value.F; }

        public float FontSize { set => F.FontSize = value; }

        public float BorderWidth { set => F.BorderWidth = value; }

        public Rectangle Box
        {
            get => new Rectangle(F.Box);
            set => F.Box = value.R;
        }

        public int Rotation
        {
            get => F.Rotation;
            set => F.Rotation = value;
        }

        public int Options { set => F.Options = value; }
    }

    public class PushbuttonField : BaseField
    {
        public const int LAYOUT_ICON_ONLY = L.PushbuttonField.LAYOUT_ICON_ONLY;

        public PushbuttonField(PdfWriter writer, Rectangle box, string fieldName) : base(new L.PushbuttonField(writer.W, box.R, fieldName))
        {
        }

        internal PushbuttonField(L.PushbuttonField field) : base(field)
        {
        }

        public int Layout { set => ((L.PushbuttonField)F).Layout = value; }

        public Image Image { set => ((L.PushbuttonField)F).Image = value.I; }

        public PdfFormField Field => new PdfFormField(((L.PushbuttonField)F).Field);
    }

    public class RadioCheckField : BaseField
    {
        public const int TYPE_CROSS = 3;

        public RadioCheckField(PdfWriter writer, Rectangle box, string fieldName, string onValue) : base(new L.RadioCheckField(writer.W, box.R, fieldName, onValue))
        {
        }

        public int CheckType { set => ((L.RadioCheckField)F).CheckType = value; }

        public bool Checked { set => ((L.RadioCheckField)F).Checked = value; }

        public PdfFormField CheckField => new PdfFormField(((L.RadioCheckField)F).CheckField);
    }

    public class TextField : BaseField
    {
        public TextField(PdfWriter writer, Rectangle box, string fieldName) : base(new L.TextField(writer.W, box.R, fieldName))
        {
        }

        public PdfFormField GetTextField() => new PdfFormField(((L.TextField)F).GetTextField());
    }
}
