// Stand-in for iTextSharp 5's PDF object model (PdfObject, PdfDictionary, PdfArray, PdfName, ...), of which the
// library calls the members below. Each object wraps its iTextSharp.LGPLv2.Core counterpart and hands every call
// on to it; Wrap gives the subclass that matches the object (so the library's casts hold) and the one shared
// instance for each PdfName constant (so the library's == comparisons hold).
extern alias lgpl;
using System;
using System.Collections.Generic;
using System.Linq;
using L = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public class PdfObject
    {
        internal readonly L.PdfObject O;

        internal PdfObject(L.PdfObject o)
        {
            O = o;
        }

        public override string ToString() => O.ToString();

        public int Length => O.Length;

        public bool IsDictionary() => O.IsDictionary();

        internal static PdfObject Wrap(L.PdfObject o)
        {
            switch (o)
            {
                case null: return null;
                case L.PrStream s: return new PRStream(s);
                case L.PdfStream s: return new PdfStream(s);
                case L.PdfDictionary d: return new PdfDictionary(d);
                case L.PdfArray a: return new PdfArray(a);
                case L.PdfName n: return PdfName.Wrap(n);
                case L.PdfString s: return new PdfString(s);
                case L.PdfNumber n: return new PdfNumber(n);
                case L.PdfBoolean b: return new PdfBoolean(b);
                // Objects with no case here, such as indirect references and nulls, become a plain
                // PdfObject, whereas iText gives a PdfIndirectReference or PdfNull, so type checks
                // on those see only the base class.
                default: return new PdfObject(o);
            }
        }
    }

    public class PdfName : PdfObject
    {
        private static readonly Dictionary<L.PdfName, PdfName> Constants = new Dictionary<L.PdfName, PdfName>();

        public static readonly PdfName ADBE_PKCS7_DETACHED = C(L.PdfName.AdbePkcs7Detached);
        public static readonly PdfName ADOBE_PPKLITE = C(L.PdfName.AdobePpklite);
        public static readonly PdfName ANNOTS = C(L.PdfName.Annots);
        public static readonly PdfName AP = C(L.PdfName.Ap);
        public static readonly PdfName BBOX = C(L.PdfName.Bbox);
        public static readonly PdfName CONTENTS = C(L.PdfName.Contents);
        public static readonly PdfName CREATIONDATE = C(L.PdfName.Creationdate);
        public static readonly PdfName ETSI_CADES_DETACHED = C(L.PdfName.EtsiCadesDetached);
        public static readonly PdfName FT = C(L.PdfName.Ft);
        public static readonly PdfName IMAGE = C(L.PdfName.Image);
        public static readonly PdfName MARKED = C(L.PdfName.Marked);
        public static readonly PdfName M = C(L.PdfName.M);
        public static readonly PdfName MARKINFO = C(L.PdfName.Markinfo);
        public static readonly PdfName N = C(L.PdfName.N);
        public static readonly PdfName NAME = C(L.PdfName.Name);
        public static readonly PdfName NM = C(L.PdfName.Nm);
        public static readonly PdfName RC = C(L.PdfName.Rc);
        public static readonly PdfName RECT = C(L.PdfName.Rect);
        public static readonly PdfName RESOURCES = C(L.PdfName.Resources);
        public static readonly PdfName SIG = C(L.PdfName.Sig);
        public static readonly PdfName SUBTYPE = C(L.PdfName.Subtype);
        public static readonly PdfName T = C(L.PdfName.T);
        public static readonly PdfName WIDGET = C(L.PdfName.Widget);
        public static readonly PdfName XOBJECT = C(L.PdfName.Xobject);

        internal L.PdfName Name => (L.PdfName)O;

        public PdfName(string name) : base(new L.PdfName(name))
        {
        }

        private PdfName(L.PdfName name) : base(name)
        {
        }

        private static PdfName C(L.PdfName name) => Constants[name] = new PdfName(name);

        internal static PdfName Wrap(L.PdfName name) => Constants.TryGetValue(name, out PdfName c) ? c : new PdfName(name);

        public override bool Equals(object obj) => obj is PdfName other && Name.Equals(other.Name);

        public override int GetHashCode() => Name.GetHashCode();
    }

    public class PdfDictionary : PdfObject
    {
        internal L.PdfDictionary D => (L.PdfDictionary)O;

        public PdfDictionary() : base(new L.PdfDictionary())
        {
        }

        internal PdfDictionary(L.PdfDictionary d) : base(d)
        {
        }

        /// <summary>
        /// A new list is built on each call, so it does not follow later changes to the dictionary,
        /// unlike iText, whose Keys is the live key collection.
        /// </summary>
        public ICollection<PdfName> Keys => D.Keys.Select(PdfName.Wrap).ToList();

        public PdfObject Get(PdfName key) => Wrap(D.Get(key.Name));

        public PdfObject GetDirectObject(PdfName key) => Wrap(D.GetDirectObject(key.Name));

        public PdfArray GetAsArray(PdfName key) => (PdfArray)Wrap(D.GetAsArray(key.Name));

        public PdfDictionary GetAsDict(PdfName key) => (PdfDictionary)Wrap(D.GetAsDict(key.Name));

        public PdfName GetAsName(PdfName key) => (PdfName)Wrap(D.GetAsName(key.Name));

        public PdfStream GetAsStream(PdfName key) => (PdfStream)Wrap(D.GetAsStream(key.Name));

        public PdfString GetAsString(PdfName key) => (PdfString)Wrap(D.GetAsString(key.Name));

        /// <summary>
        /// A null value throws here, while iText's Put removes the key when given a null or PdfNull
        /// value.
        /// </summary>
        public void Put(PdfName key, PdfObject value) => D.Put(key.Name, value.O);
    }

    public class PdfStream : PdfDictionary
    {
        internal PdfStream(L.PdfStream s) : base(s)
        {
        }

        public PdfStream(byte[] bytes) : base(new L.PdfStream(bytes))
        {
        }
    }

    public class PRStream : PdfStream
    {
        internal L.PrStream S => (L.PrStream)O;

        internal PRStream(L.PrStream s) : base(s)
        {
        }
    }

    public class PdfArray : PdfObject
    {
        internal L.PdfArray A => (L.PdfArray)O;

        internal PdfArray(L.PdfArray a) : base(a)
        {
        }

        public PdfArray() : base(new L.PdfArray())
        {
        }

        public bool Add(PdfObject obj) => A.Add(obj.O);

        public int Size => A.Size;

        public PdfObject this[int idx] => Wrap(A[idx]);

        public PdfDictionary GetAsDict(int idx) => (PdfDictionary)Wrap(A.GetAsDict(idx));
    }

    public class PdfNumber : PdfObject
    {
        internal PdfNumber(L.PdfNumber n) : base(n)
        {
        }

        public double DoubleValue => ((L.PdfNumber)O).DoubleValue;
    }

    public class PdfString : PdfObject
    {
        public PdfString(string value) : this(new L.PdfString(value))
        {
        }

        internal PdfString(L.PdfString s) : base(s)
        {
        }

        public string ToUnicodeString() => ((L.PdfString)O).ToUnicodeString();

        public byte[] GetOriginalBytes() => ((L.PdfString)O).GetOriginalBytes();
    }

    public class PdfDate : PdfString
    {
        public PdfDate() : base(new L.PdfDate())
        {
        }

        public PdfDate(DateTime d) : base(new L.PdfDate(d))
        {
        }
    }

    public class PdfBoolean : PdfObject
    {
        public PdfBoolean(bool value) : base(new L.PdfBoolean(value))
        {
        }

        internal PdfBoolean(L.PdfBoolean b) : base(b)
        {
        }
    }

    public class PdfSignature : PdfDictionary
    {
        private L.PdfSignature Sig => (L.PdfSignature)O;

        public PdfSignature(PdfName filter, PdfName subFilter) : base(new L.PdfSignature(filter.Name, subFilter.Name))
        {
        }

        public string Reason { set => Sig.Reason = value; }

        public string Location { set => Sig.Location = value; }

        public string Contact { set => Sig.Contact = value; }

        public PdfDate Date { set => Sig.Date = (L.PdfDate)value.O; }
    }

    public class PdfIndirectReference : PdfObject
    {
        internal PdfIndirectReference(L.PdfIndirectReference r) : base(r)
        {
        }
    }

    public class PdfIndirectObject
    {
        private readonly L.PdfIndirectObject o;

        internal PdfIndirectObject(L.PdfIndirectObject o)
        {
            this.o = o;
        }

        public PdfIndirectReference IndirectReference => new PdfIndirectReference(o.IndirectReference);
    }
}
