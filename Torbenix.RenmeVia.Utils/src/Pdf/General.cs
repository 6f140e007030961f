namespace Torbenix.RenmeVia.Utils.Pdf
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    using Common.Logging;

    using Ghostscript.NET;
    using Ghostscript.NET.Rasterizer;

    using iTextSharp.text;
    using iTextSharp.text.exceptions;
    using iTextSharp.text.pdf;
    using iTextSharp.text.pdf.parser;
    using iTextSharp.text.pdf.security;
    using iTextSharp.xmp.impl;

    using Torbenix.RenmeVia.Utils.Pdf.Helpers;
    using Torbenix.RenmeVia.Utils.Pdf.Models.General;
    using Torbenix.RenmeVia.Utils.Pdf.Models.Parsing;
    using Torbenix.RenmeVia.Utils.Pdf.Types;

    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.Cms;
    using Org.BouncyCastle.X509.Store;

    using itextsharp.pdfa.iTextSharp.text.pdf;

    using Color = System.Drawing.Color;
    using Document = iTextSharp.text.Document;
    using Image = System.Drawing.Image;
    using PdfAConformanceLevel = iTextSharp.text.pdf.PdfAConformanceLevel;
    using PdfReader = iTextSharp.text.pdf.PdfReader;
    using PdfWriter = iTextSharp.text.pdf.PdfWriter;
    using Rectangle = iTextSharp.text.Rectangle;

    /// <summary>
    /// General PDF methods.
    /// </summary>
    public static class General
    {
        /// <summary>
        /// Logging instance.
        /// </summary>
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(General));

        /// <summary>
        /// Takes a PDF which has AcroFields (form fields) in it and fills these AcroFields with the provided data.
        /// </summary>
        /// <param name="pdf">The PDF with AcroFields in it.</param>
        /// <param name="fieldsDictionary">
        /// A dictionary containing the desired AcroField data. The key is the AcroField's name,
        /// the value is the AcroField's desired field contents.
        /// </param>
        /// <param name="partialFormFlatting">
        /// If <c>true</c>, all widget annotations and automatically generated (i.e. marked
        /// <c>Automatically generated for filled in form</c>) form fields are flattened while keeping all other annotations and
        /// form fields not affected. Otherwise, standard PDF form flattening will be performed which flattens all fields.
        /// </param>
        /// <returns>The PDF with filled in AcroFields.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static byte[] FillAcroFields(byte[] pdf, IDictionary<string, string> fieldsDictionary, bool partialFormFlatting = false, bool saveAppearance = false)
        {
            // A null dictionary returns the input array unchanged; an empty dictionary still
            // rewrites the document through the stamper.
            if (fieldsDictionary == null)
            {
                LOGGER.Debug("  No AcroFields to fill.");
                return pdf;
            }

            LOGGER.Debug("  Filling AcroFields in document...");
            using (PdfReader reader = new PdfReader(pdf))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    // Append mode with PDF/A preserved adds the changes as an incremental update
                    // after the original bytes; flattening is not possible in append mode, so it
                    // rewrites the whole file.
                    using (PdfStamper stamper = GetStamper(reader, outStream, true, !partialFormFlatting))
                    {
                        // With partial flattening, FormFlattening must be on. Only the fields
                        // named in PartialFormFlattening below are flattened; all others remain.
                        if (partialFormFlatting)
                        {
                            stamper.FormFlattening = true;
                        }

                        foreach (KeyValuePair<string, string> entry in fieldsDictionary)
                        {
                            LOGGER.Debug("    Setting AcroField \"" + entry.Key + "\" to value \"" + entry.Value + "\".");
                            // The third argument controls whether the appearance stream is
                            // regenerated for the new value.
                            stamper.AcroFields.SetField(entry.Key, entry.Value, saveAppearance);

                            // flatting the form to prevent further editing
                            if (partialFormFlatting)
                            {
                                LOGGER.Debug("      Doing partial form flattening for AcroField \"" + entry.Key + "\".");
                                stamper.PartialFormFlattening(entry.Key);
                            }
                        }

                        LOGGER.Debug("  Finished filling AcroFields in document.");
                        // Close must run before ToArray, because the stamper writes the PDF into
                        // the stream only when it closes.
                        stamper.Close();

                        return outStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Takes a PDF which has an XFA in it and fills its structure with the provided XML data.
        /// </summary>
        /// <param name="pdf">The PDF with an XFA in it.</param>
        /// <param name="xml">The XML structure to place in the XFA.</param>
        /// <returns>The PDF with filled in XML data.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static byte[] FillXfa(byte[] pdf, XmlNode xml)
        {
            LOGGER.Debug("  Filling XFA data in document...");
            using (PdfReader reader = new PdfReader(pdf))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    using (PdfStamper stamper = GetStamper(reader, outStream, true))
                    {
                        // The XML is filled into the XFA part; ordinary AcroFields are not
                        // touched.
                        stamper.AcroFields.Xfa.FillXfaForm(xml);
                        stamper.Close();

                        return outStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Merges two PDF documents into one.
        /// </summary>
        /// <param name="pdf">The PDF document to use as base.</param>
        /// <param name="pdfToAttach">The PDF document which should be appended to the base PDF document.</param>
        /// <param name="ignorePdfAConflict">
        /// If <c>true</c>, no warning is generated if an attempt to merge a PDF/A conform
        /// and a non-PDF/A conform document is made. Otherwise a warning is generated in such cases.
        /// </param>
        /// <returns>The resulting PDF.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> or <paramref name="pdfToAttach" /> are <c>null</c>.</exception>
        public static byte[] MergePdfs(byte[] pdf, byte[] pdfToAttach, bool ignorePdfAConflict = false)
        {
            LOGGER.Debug("  Attaching a new document...");
            bool resultingDocumentIsPdfA;
            PdfAConformanceLevel originalDocumentIsPdfAConformanceLevel;
            byte[] tempDoc;
            using (PdfReader reader = new PdfReader(pdf))
            {
                bool originalDocumentIsPdfA = CheckDocumentIsPdfA(reader, out originalDocumentIsPdfAConformanceLevel);
                using (MemoryStream outStreamTemp = new MemoryStream())
                {
                    using (PdfReader readerToAttach = new PdfReader(pdfToAttach))
                    {
                        resultingDocumentIsPdfA = CheckDocumentIsPdfA(readerToAttach, out PdfAConformanceLevel pdfToAttachIsPdfAConformanceLevel);
                        // If only one of the two inputs is PDF/A, the result is written as plain
                        // PDF, whatever ignorePdfAConflict says; that flag only silences the
                        // warning.
                        if (originalDocumentIsPdfA != resultingDocumentIsPdfA)
                        {
                            if (!ignorePdfAConflict)
                            {
                                LOGGER.Warn("Tried to merge PDF/A and non-PDF/A conform documents! Dropping PDF/A conformity in resulting PDF!");
                            }

                            resultingDocumentIsPdfA = false;
                        }

                        // Differing levels are only logged. The copy always uses the base
                        // document's level, which was derived from its metadata.
                        if (!ignorePdfAConflict && originalDocumentIsPdfAConformanceLevel != pdfToAttachIsPdfAConformanceLevel)
                        {
                            LOGGER.Warn(
                                $"Tried to merge PDF/A documents with different conformity levels ({originalDocumentIsPdfAConformanceLevel} and {pdfToAttachIsPdfAConformanceLevel})! Keeping conformity level {originalDocumentIsPdfAConformanceLevel} of base document.");
                        }

                        Document document = new Document();
                        using (PdfCopy outputDocumentCopy = resultingDocumentIsPdfA ? new PdfACopy(document, outStreamTemp, originalDocumentIsPdfAConformanceLevel) : new PdfCopy(document, outStreamTemp))
                        {
                            if (resultingDocumentIsPdfA)
                            {
                                // PDF/A requires XMP metadata, so the base document's metadata is
                                // preferred, then the attached one, and only if both are missing
                                // is fresh metadata generated.
                                if (reader.Metadata != null)
                                {
                                    outputDocumentCopy.XmpMetadata = reader.Metadata;
                                }
                                else if (readerToAttach.Metadata != null)
                                {
                                    outputDocumentCopy.XmpMetadata = readerToAttach.Metadata;
                                }
                                else
                                {
                                    outputDocumentCopy.CreateXmpMetadata();
                                }

                                // MarkInfo with Marked=true is put into the catalog of PDF/A
                                // output.
                                PdfDictionary extra = outputDocumentCopy.ExtraCatalog;
                                PdfDictionary markInfo = new PdfDictionary();
                                markInfo.Put(PdfName.MARKED, new PdfBoolean(true));
                                extra.Put(PdfName.MARKINFO, markInfo);
                            }

                            // SetMergeFields must be called before AddDocument so that form fields
                            // of both documents are carried into the copy.
                            outputDocumentCopy.SetMergeFields();

                            document.Open();
                            // Pages of the base document come first, followed by those of the
                            // attached document.
                            outputDocumentCopy.AddDocument(reader);
                            outputDocumentCopy.AddDocument(readerToAttach);
                        }

                        // The copy is disposed before this point, which closes the document, so
                        // the stream holds a complete PDF.
                        tempDoc = outStreamTemp.ToArray();
                    }
                }
            }

            // fixing ID entry missing
            using (PdfReader reader = new PdfReader(pdf))
            {
                Dictionary<string, string> metaInfo = reader.Info;
                using (PdfReader readerFixed = new PdfReader(tempDoc))
                {
                    using (MemoryStream outStream = new MemoryStream())
                    {
                        // The stamper type follows the outcome of the merge, so the PDF/A level of
                        // the base document is applied only if both inputs were PDF/A.
                        using (PdfStamper stamper = resultingDocumentIsPdfA
                                   ? new PdfAStamper(readerFixed, outStream, '\0', true, originalDocumentIsPdfAConformanceLevel)
                                   : new PdfStamper(readerFixed, outStream, '\0', true))
                        {
                            stamper.MoreInfo = metaInfo;
                            stamper.Close();
                            return outStream.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes a part/range of a PDF document and extracts it into a new PDF document. This does not dispose/destroy the original document.
        /// Operation is case-sensitive.
        /// </summary>
        /// <param name="pdf">The PDF document to take a part from.</param>
        /// <param name="startPage">The page number of the first page to extract. 1-based index.</param>
        /// <param name="endPage">The page number of the last page to extract. 1-based index.</param>
        /// <returns>The resulting part/range of the PDF as a new separate PDF document.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static byte[] SplitPdf(byte[] pdf, int startPage, int endPage)
        {
            LOGGER.Debug($"  Extracting pages {startPage} to {endPage} from document...");

            bool isPdfA;
            PdfAConformanceLevel conformanceLevel;
            using (PdfReader reader = new PdfReader(pdf))
            {
                // The PDF/A check reads only the metadata; the reader is disposed straight away
                // and a new one is opened for copying.
                isPdfA = CheckDocumentIsPdfA(reader, out conformanceLevel);
            }

            byte[] tempDoc;
            using (Document document = new Document())
            {
                using (MemoryStream outputDocumentStream = new MemoryStream())
                {
                    using (PdfCopy outputDocumentCopy = isPdfA ? new PdfACopy(document, outputDocumentStream, conformanceLevel) : new PdfCopy(document, outputDocumentStream))
                    {
                        document.Open();
                        using (PdfReader reader = new PdfReader(pdf))
                        {
                            // Page numbers are 1-based and both ends are inclusive. For example,
                            // startPage 2 and endPage 4 copy pages 2, 3 and 4. If startPage is
                            // greater than endPage, no pages are copied.
                            for (int i = startPage; i <= endPage; i++)
                            {
                                outputDocumentCopy.AddPage(outputDocumentCopy.GetImportedPage(reader, i));
                            }

                            // Freeing the reader writes out and releases its imported objects
                            // before the reader is disposed.
                            outputDocumentCopy.FreeReader(reader);
                        }

                        // Closing the document finishes the PDF in the stream. Without it, ToArray
                        // below would return an incomplete file.
                        document.Close();

                        tempDoc = outputDocumentStream.ToArray();
                    }
                }
            }

            // fixing ID entry missing
            using (PdfReader reader = new PdfReader(pdf))
            {
                Dictionary<string, string> metaInfo = reader.Info;
                using (PdfReader tempReader = new PdfReader(tempDoc))
                {
                    using (MemoryStream outStream = new MemoryStream())
                    {
                        using (PdfStamper stamper = isPdfA
                                   ? new PdfAStamper(tempReader, outStream, '\0', true, conformanceLevel)
                                   : new PdfStamper(tempReader, outStream, '\0', true))
                        {
                            stamper.MoreInfo = metaInfo;
                            stamper.Close();

                            return outStream.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes a PDF document and splits its pages into single PDF documents. If the given document only has one page
        /// or is <c>null</c>, the original document is returned in a list.
        /// </summary>
        /// <param name="pdf">The PDF document to split. Might contain multiple pages, might be empty, might be <c>null</c>.</param>
        /// <returns>
        /// A list of byte arrays containing each a page of the given PDF. If the given document only has one page
        /// or is <c>null</c>, the original document is returned in a list.
        /// </returns>
        public static List<byte[]> SplitPdfToSinglePages(byte[] pdf)
        {
            List<byte[]> result = new List<byte[]>();

            if (pdf != null)
            {
                using (PdfReader reader = new PdfReader(pdf))
                {
                    int numberOfPages = reader.NumberOfPages;
                    // Only a document with several pages is split. A single page returns the input
                    // array itself, and a PDF with zero pages, like a null input, gives an empty
                    // list.
                    if (numberOfPages > 1)
                    {
                        MemoryStream[] outputs = new MemoryStream[numberOfPages];

                        for (int page = 0; page < numberOfPages; page++)
                        {
                            // Each page gets its own reader, because SelectPages cuts the reader
                            // down to that one page.
                            using (PdfReader pageReader = new PdfReader(pdf))
                            {
                                // SelectPages takes a 1-based page range string, so the 0-based
                                // loop index is shifted by one.
                                pageReader.SelectPages((page + 1).ToString());
                                // The empty using block is needed: disposing the stamper writes
                                // the one-page PDF into the stream before it is read below.
                                using (new PdfStamper(pageReader, outputs[page] = new MemoryStream()))
                                {
                                }

                                result.Add(outputs[page].ToArray());
                            }
                        }
                    }
                    else if (numberOfPages == 1)
                    {
                        result.Add(pdf);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Flattens the supplied PDF, making any form fields inside (AcroFields) a part of the document and not be changeable anymore.
        /// </summary>
        /// <param name="pdf">The PDF to flatten.</param>
        /// <param name="preservePdfAConformity">
        /// If <c>true</c>, a possibly existing PDF/A conformity will be preserved,
        /// otherwise the PDF/A conformity will be lost.
        /// </param>
        /// <returns>The flattened PDF.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static byte[] FlattenPdf(byte[] pdf, bool preservePdfAConformity = true)
        {
            LOGGER.Debug($"  Flattening document, {(preservePdfAConformity ? "" : "NOT ")}preserving a possibly existing PDF/A conformity...");
            using (PdfReader reader = new PdfReader(pdf))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    // Append mode is off, so flattening rewrites the whole file rather than adding
                    // an incremental update.
                    using (PdfStamper stamper = GetStamper(reader, outStream, preservePdfAConformity, false))
                    {
                        // Every field is flattened, not just the ones filled by this library.
                        stamper.FormFlattening = true;

                        // Setting GenerateAppearances to true called SetNeedAppearances on the internal acroform object.
                        // Combined with FormFlattening, this may result in a non functioning sign and validate process.
                        // Therefore we set it only if there are Fields at all.
                        if (stamper.AcroFields.Fields.Count > 0)
                        {
                            stamper.AcroFields.GenerateAppearances = true;
                        }

                        stamper.Close();

                        return outStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new page to a PDF file and inserts some custom text. The page will use the same dimensions as the last previous page.
        /// </summary>
        /// <param name="pdf">The PDF file to amend.</param>
        /// <param name="textContent">The text to insert into the new page.</param>
        /// <param name="preservePdfAConformity">
        /// If <c>true</c>, a possibly existing PDF/A
        /// conformity will be preserved, but only possible if there is a <paramref name="textContent" /> given, otherwise
        /// a conformity will be lost.
        /// </param>
        /// <returns>The given PDF document with an additional new page.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static byte[] AppendPage(byte[] pdf, string textContent, bool preservePdfAConformity)
        {
            LOGGER.Debug($"  Appending a page, {(preservePdfAConformity ? "" : "NOT ")}preserving a possibly existing PDF/A conformity...");
            using (PdfReader reader = new PdfReader(pdf))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    using (PdfStamper stamper = GetStamper(reader, outStream, preservePdfAConformity, false))
                    {
                        // The new page copies the size of the current last page, read before the
                        // page is inserted.
                        Rectangle pageSize = reader.GetPageSize(reader.NumberOfPages);
                        int newPageNumber = reader.NumberOfPages + 1;
                        stamper.InsertPage(newPageNumber, pageSize);

                        // A PDF/A stamper requires an embedded font, so the font choice depends on
                        // the stamper type.
                        BaseFont font = FontHelper.CreateITextBaseFontInstance(false, stamper is PdfAStamper);
                        LOGGER.Info($"  Adding the following text at (x/y) = (50,50) on newly appended page {newPageNumber}: \"{textContent}\"");
                        PdfContentByte pdfContentByte = stamper.GetOverContent(newPageNumber);
                        pdfContentByte.BeginText();
                        pdfContentByte.SetFontAndSize(font, 8f);
                        // Text starts 50 points from the left and 50 points below the top edge.
                        // For example, on a page 842 points high, the baseline is at y = 792.
                        pdfContentByte.SetTextMatrix(50f, pageSize.Height - 50f);
                        // ShowText does not wrap, so long text runs past the right edge of the
                        // page.
                        pdfContentByte.ShowText(textContent);
                        pdfContentByte.EndText();
                        stamper.Close();

                        return outStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the number of pages of a document.
        /// </summary>
        /// <param name="pdf">The document.</param>
        /// <returns>The number of pages of the supplied document.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static int GetNumberOfPages(byte[] pdf)
        {
            if (pdf == null)
            {
                throw new ArgumentNullException(nameof(pdf));
            }

            using (PdfReader reader = new PdfReader(pdf))
            {
                return reader.NumberOfPages;
            }
        }

        /// <summary>
        /// Creates a PDF stamper to modify an existing PDF. If the original document is PDF/A conform
        /// and <paramref name="preservePdfAConformity" /> is <c>true</c>, a  PDF/A conform stamper will be returned.
        /// Otherwise a normal stamper will be returned.
        /// </summary>
        /// <param name="reader">An object about how to read the given PDF stream.</param>
        /// <param name="outStream">The stream to write the resulting PDF to.</param>
        /// <param name="preservePdfAConformity">If <c>true</c>, a possibly existing PDF/A
        /// conformity will be preserved.</param>
        /// <param name="appendMode">If <c>true</c>, the document will be opened in append mode.</param>
        /// <returns>A PDF stamper possibly PDF/A conform.</returns>
        public static PdfStamper GetStamper(PdfReader reader, MemoryStream outStream, bool preservePdfAConformity, bool appendMode = true)
        {
            // The stamper is PDF/A only if the metadata marks the document as PDF/A and the caller
            // asks to keep it. In every other case a plain stamper is used.
            bool isPdfA = CheckDocumentIsPdfA(reader, out PdfAConformanceLevel pdfAConformanceLevel);
            
            return !(isPdfA && preservePdfAConformity)
                ? new PdfStamper(reader, outStream, '\0', appendMode)
                : new PdfAStamper(reader, outStream, '\0', appendMode, pdfAConformanceLevel);
        }

        /// <summary>
        /// Creates a PDF signature stamper to modify an existing PDF. If the original document is PDF/A conform
        /// and <paramref name="preservePdfAConformity" /> is <c>true</c>, a PDF/A conform signature stamper will be returned.
        /// Otherwise a normal signature stamper will be returned.
        /// </summary>
        /// <param name="reader">An object about how to read the given PDF stream.</param>
        /// <param name="outStream">The stream to write the resulting PDF to.</param>
        /// <param name="preservePdfAConformity">If <c>true</c>, a possibly existing PDF/A
        /// conformity will be preserved.</param>
        /// <returns>A PDF signature stamper possibly PDF/A conform.</returns>
        public static PdfStamper GetSignatureStamper(PdfReader reader, MemoryStream outStream, bool preservePdfAConformity)
        {
            bool isPdfA = CheckDocumentIsPdfA(reader, out PdfAConformanceLevel pdfAConformanceLevel);
            // Both branches open in append mode, so a signature is added as an incremental update
            // and earlier signatures stay valid.
            return !(isPdfA && preservePdfAConformity)
                ? PdfStamper.CreateSignature(reader, outStream, '\0', null, true)
                : PdfAStamper.CreateSignature(reader, outStream, '\0', null, true, pdfAConformanceLevel);
        }

        /// <summary>
        /// Takes a document and checks if it is PDF/A conform based on metadata information.
        /// </summary>
        /// <param name="reader">An object about how to read the given PDF stream.</param>
        /// <param name="conformanceLevel">The PDF/A conformance level, if the document is PDF/A conform.</param>
        /// <returns><c>true</c> if the document is (likely, almost at least) PDF/A conform.</returns>
        public static bool CheckDocumentIsPdfA(PdfReader reader, out PdfAConformanceLevel conformanceLevel)
        {
            byte[] metadata = reader.Metadata;
            bool pdfAFlag = false;
            // PDF_A_2B is only the default for the out value. Callers must check the return value,
            // because this level is also returned when the document is not PDF/A.
            conformanceLevel = PdfAConformanceLevel.PDF_A_2B;
            if (metadata != null)
            {
                try
                {
                    iTextSharp.xmp.IXmpMeta xmp = XmpMetaParser.Parse(metadata, null);
                    iTextSharp.xmp.properties.IXmpProperty property = xmp.GetProperty("http://www.aiim.org/pdfa/ns/id/", "pdfaid:conformance");
                    iTextSharp.xmp.properties.IXmpProperty part = xmp.GetProperty("http://www.aiim.org/pdfa/ns/id/", "pdfaid:part");
                    // Both the part and the conformance properties must exist. A part value other
                    // than 1, 2 or 3 still returns true, with the level left at PDF_A_2B.
                    if (part != null && property != null)
                    {
                        switch (part.Value)
                        {
                            case "1":
                                // Any conformance value other than "A", such as "U", is mapped to
                                // level B.
                                conformanceLevel = property.Value == "A" ? PdfAConformanceLevel.PDF_A_1A : PdfAConformanceLevel.PDF_A_1B;
                                break;
                            case "2":
                                conformanceLevel = property.Value == "A" ? PdfAConformanceLevel.PDF_A_2A : PdfAConformanceLevel.PDF_A_2B;
                                break;
                            case "3":
                                conformanceLevel = property.Value == "A" ? PdfAConformanceLevel.PDF_A_3A : PdfAConformanceLevel.PDF_A_3B;
                                break;
                        }

                        pdfAFlag = true;
                    }
                    else
                    {
                        LOGGER.Debug("    Document does not contain metadata for PDF/A conformance and part.");
                    }
                }
                catch (Exception exc)
                {
                    LOGGER.Debug("    Exception when trying to check PDF/A standard of document! Assuming it is no PDF/A document. Exception message: " + exc.Message);
                }
            }
            else
            {
                LOGGER.Debug("    Document does not contain metadata for checking PDF/A conformance and part.");
            }

            LOGGER.Debug($"    Document is {(!pdfAFlag? "not considered " : "")}a PDF/A document{(!pdfAFlag ? "" : $" of conformance level {conformanceLevel}")}.");

            return pdfAFlag;
        }

        /// <summary>
        /// Merges two images into a PDF. One is put into the upper, one into the lower part of an A4 portrait page.
        /// </summary>
        /// <param name="image">The image to put into the upper part of the page.</param>
        /// <param name="signature">The image/signature to put into the lower part of the page.</param>
        /// <returns>The PDF containing the two images.</returns>
        public static byte[] CreatePdfWithImageAndSignature(Image image, Image signature)
        {
            byte[] imageBytes;
            // The image is drawn onto a white, unscaled bitmap so that transparent areas come out
            // white in the PNG.
            using (Bitmap newImage = new Bitmap(image.Width, image.Height))
            {
                // Mono reports 0 dpi for bitmaps made in memory, and SetResolution refuses 0.
                if (image.HorizontalResolution > 0 && image.VerticalResolution > 0)
                    newImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                using (Graphics gfx = Graphics.FromImage(newImage))
                {
                    gfx.Clear(Color.White);
                    gfx.DrawImageUnscaled(image, 0, 0);
                }

                imageBytes = newImage.ToByteArray(ImageFormat.Png);
            }

            byte[] signatureBytes;
            using (Bitmap newImage = new Bitmap(signature.Width, signature.Height))
            {
                // Mono reports 0 dpi for bitmaps made in memory, and SetResolution refuses 0.
                if (signature.HorizontalResolution > 0 && signature.VerticalResolution > 0)
                    newImage.SetResolution(signature.HorizontalResolution, signature.VerticalResolution);
                using (Graphics gfx = Graphics.FromImage(newImage))
                {
                    gfx.Clear(Color.White);
                    gfx.DrawImageUnscaled(signature, 0, 0);
                }

                signatureBytes = newImage.ToByteArray(ImageFormat.Png);
            }

            iTextSharp.text.Image iTextSharpImage = iTextSharp.text.Image.GetInstance(imageBytes);
            iTextSharp.text.Image iTextsharpSignature = iTextSharp.text.Image.GetInstance(signatureBytes);

            using (MemoryStream outStream = new MemoryStream())
            {
                using (Document doc = new Document(PageSize.A4, 50, 50, 50, 50))
                {
                    using (PdfWriter pdfWriter = PdfWriter.GetInstance(doc, outStream))
                    {
                        doc.Open();
                        // The upper image starts at the vertical middle of the page and the
                        // signature at the bottom margin. Each is limited to half of the height
                        // inside the 50-point margins: (842 - 100) / 2 = 371 points on A4.
                        iTextSharpImage.SetAbsolutePosition(50, PageSize.A4.Height / 2);
                        iTextSharpImage.ScaleToFit(PageSize.A4.Width - 100, (PageSize.A4.Height - 100) / 2);
                        iTextSharpImage.ScaleToFitHeight = true;
                        pdfWriter.DirectContent.AddImage(iTextSharpImage);
                        iTextsharpSignature.SetAbsolutePosition(50, 50);
                        iTextsharpSignature.ScaleToFit(PageSize.A4.Width - 100, (PageSize.A4.Height - 100) / 2);
                        iTextsharpSignature.ScaleToFitHeight = true;
                        pdfWriter.DirectContent.AddImage(iTextsharpSignature);
                        doc.Close();

                        return outStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Converts a list of images into a new PDF, one image per page with standard A4 format, some margin and the image scaled to fit (preserving aspect ratio).
        /// </summary>
        /// <param name="images">An ordered list of images (byte arrays).</param>
        /// <param name="landscape">If <c>true</c>, page orientation will be landscape format, otherwise portrait. Default: Portrait (<c>false</c>).</param>
        /// <returns>The resulting PDF as byte array.</returns>
        public static byte[] CreatePdfA4(IList<byte[]> images, bool landscape = false)
        {
            Rectangle pagesize = PageSize.A4;
            if (landscape)
            {
                pagesize = pagesize.Rotate();
            }

            using (MemoryStream outStream = new MemoryStream())
            {
                using (Document doc = new Document(pagesize, 20, 20, 20, 20))
                {
                    using (PdfWriter pdfWriter = PdfWriter.GetInstance(doc, outStream))
                    {
                        doc.Open();
                        foreach (byte[] image in images)
                        {
                            iTextSharp.text.Image iTextSharpImage = iTextSharp.text.Image.GetInstance(image);
                            // Portrait images are rotated by -90 degrees before scaling, so they
                            // lie across the page.
                            if (iTextSharpImage.Height > iTextSharpImage.Width)
                            {
                                iTextSharpImage.RotationDegrees = -90;
                            }

                            iTextSharpImage.ScaleToFit(pagesize.Width - 40, pagesize.Height - 40);
                            // The position is taken from the scaled height, so ScaleToFit must run
                            // first. The image is placed 20 points below the top edge.
                            iTextSharpImage.SetAbsolutePosition(20, doc.PageSize.Height - iTextSharpImage.ScaledHeight - 20);
                            iTextSharpImage.ScaleToFitHeight = true;

                            pdfWriter.DirectContent.AddImage(iTextSharpImage);
                            // A new page is started after every image.
                            doc.NewPage();
                        }

                        doc.Close();

                        return outStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Creates an image of a PDF page (without rotation or cropping/trimming etc.), converts it to byte array and potentially resizes it to match a maximum height.
        /// </summary>
        /// <param name="pdf">The PDF.</param>
        /// <param name="pageNumber">The page number to create an image of (page number > 0).</param>
        /// <param name="destinationSize">Optional bounding box (maximum width and height) where to resize the image to.</param>
        /// <param name="dpi">The resolution in DPI to use for creating the image.</param>
        /// <returns>The image of the page.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static byte[] CreatePageImageAsByteArray(byte[] pdf, int pageNumber, Size? destinationSize = null, int dpi = 300)
        {
            using Image pageImage = CreatePageImage(pdf, pageNumber, dpi);
            byte[] result;
            using (MemoryStream mem = new MemoryStream())
            {
                if (destinationSize.HasValue)
                {
                    // The scaled copy is saved in the format of the original image, so the output
                    // type does not change after resizing.
                    using Image cleaned = pageImage.ScaleToFit(destinationSize.Value.Width, destinationSize.Value.Height, true);
                    cleaned.Save(mem, pageImage.RawFormat);
                }
                else
                {
                    pageImage.Save(mem, pageImage.RawFormat);
                }

                result = mem.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Finds and returns a local GhostScript (realized away as additional NuGet package and a copy of the gsdll/libgsdll native Ghostscript DLL) in the directory of the
        /// application or its <c>bin</c> subdirectory or as an alternative a globally registered one (as installed depending on the architecture of the application).
        /// </summary>
        /// <returns>A valid GhostScript version.</returns>
        private static GhostscriptVersionInfo FindCorrectGhostscriptLibrary()
        {
            int bitness = Environment.Is64BitProcess ? 64 : 32;
            string fileName = $"gsdll{bitness}.dll";
            string localDllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

            // The first pass checks the application directory and the second checks its bin
            // subfolder. The file name depends on process bitness, for example gsdll64.dll in a
            // 64-bit process.
            for (int directoryCounter = 0; directoryCounter < 2; directoryCounter++)
            {
                if (File.Exists(localDllPath))
                {
                    LOGGER.Debug($"    Using local Ghostscript DLL \"{localDllPath}\" for creating page image.");
                    // The version number 0.0.0 is only a placeholder for the local DLL; the DLL
                    // path is what matters.
                    return new GhostscriptVersionInfo(new Version(0, 0, 0), localDllPath, string.Empty, GhostscriptLicense.GPL);
                }

                if (directoryCounter == 0)
                {
                    // try "bin" sub folder afterwards
                    localDllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", fileName);
                }
            }

            LOGGER.Warn($"No local GhostScript DLL exists as \"{localDllPath}\"! Looking for an installed {bitness}-bit version in the registry...");
            try
            {
                // The registry fallback accepts either license, taking the last installed version.
                GhostscriptVersionInfo version = GhostscriptVersionInfo.GetLastInstalledVersion(GhostscriptLicense.AFPL, GhostscriptLicense.GPL);
                LOGGER.Warn($"    Registered Ghostscript DLL found with path \"{version.DllPath}\". Trying this one.");
                return version;
            }
            catch (GhostscriptLibraryNotInstalledException)
            {
                LOGGER.Error(
                    $"Could not find a {bitness}-bit Ghostscript DLL neither in application directory (as {localDllPath}) nor as registered library!");
                throw;
            }
            catch (Exception)
            {
                LOGGER.Error(
                    $"General exception when looking for a {bitness}-bit Ghostscript DLL in application directory (as {localDllPath}) or as registered library!");
                throw;
            }
        }

        /// <summary>
        /// Creates an image of a PDF page (without rotation or cropping/trimming etc.).
        /// </summary>
        /// <param name="pdf">The PDF.</param>
        /// <param name="pageNumber">The page number to create an image of (page number > 0).</param>
        /// <param name="dpi">The resolution in DPI to use for creating the image.</param>
        /// <returns>The image of the page.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static Image CreatePageImage(byte[] pdf, int pageNumber, int dpi = 300)
        {
            return CreatePageImage(pdf, pageNumber, dpi, dpi);
        }

        /// <summary>
        /// Creates an image of a PDF page (without rotation or cropping/trimming etc.).
        /// </summary>
        /// <param name="pdf">The PDF.</param>
        /// <param name="pageNumber">The page number to create an image of (page number > 0).</param>
        /// <param name="xDpi">The horizontal resolution in DPI to use for creating the image.</param>
        /// <param name="yDpi">The vertical resolution in DPI to use for creating the image.</param>
        /// <returns>The image of the page.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static Image CreatePageImage(byte[] pdf, int pageNumber, int xDpi, int yDpi)
        {
            Image result = null;
            GhostscriptVersionInfo ghostscriptLibraryVersion = FindCorrectGhostscriptLibrary();
            using (GhostscriptRasterizer rasterizer = new GhostscriptRasterizer())
            {
                using (MemoryStream pdfStream = new MemoryStream(pdf))
                {
                    LOGGER.Debug("    Opening GhostscriptRasterizer for page image creation...");
                    // The third argument tells the rasterizer that the library is loaded from
                    // memory. Both the rasterizer and the stream are disposed after the page is
                    // rendered; only the returned image outlives them.
                    rasterizer.Open(pdfStream, ghostscriptLibraryVersion, true);

                    LOGGER.Debug($"    Getting page image with (X/Y)=({xDpi}/{yDpi}) dpi...");
                    // pageNumber is 1-based.
                    result = rasterizer.GetPage(xDpi, yDpi, pageNumber);
                    LOGGER.Debug("    Page image obtained.");
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the page size (rotation included) of the desired page.
        /// Position of the page (see <see cref="Rectangle.Left" /> and <see cref="Rectangle.Bottom" />) is ignored though.
        /// </summary>
        /// <param name="pdf">The PDF.</param>
        /// <param name="pageNumber">The page number (first page number is 1).</param>
        /// <returns>The size of the desired page including rotation.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static SizeF GetPageSize(byte[] pdf, int pageNumber)
        {
            if (pdf == null)
            {
                throw new ArgumentNullException(nameof(pdf));
            }

            using (PdfReader reader = new PdfReader(pdf))
            {
                // Rotation swaps width and height. For example, a 595×842 page rotated by 90
                // degrees gives 842×595.
                Rectangle pageSize = reader.GetPageSizeWithRotation(pageNumber);
                return new SizeF(pageSize.Width, pageSize.Height);
            }
        }

        /// <summary>
        /// Gets the page sizes (rotation included) of all pages.
        /// Position of the pages (see <see cref="Rectangle.Left" /> and <see cref="Rectangle.Bottom" />) are ignored though.
        /// </summary>
        /// <param name="pdf">The PDF.</param>
        /// <returns>The sizes of all pages including rotation.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static IDictionary<int, SizeF> GetPageSizes(byte[] pdf)
        {
            if (pdf == null)
            {
                throw new ArgumentNullException(nameof(pdf));
            }

            Dictionary<int, SizeF> result = new Dictionary<int, SizeF>();
            using (PdfReader reader = new PdfReader(pdf))
            {
                // Keys are 1-based page numbers.
                for (int pageCounter = 1; pageCounter <= reader.NumberOfPages; pageCounter++)
                {
                    Rectangle pageSize = reader.GetPageSizeWithRotation(pageCounter);
                    result.Add(pageCounter, new SizeF(pageSize.Width, pageSize.Height));
                }
            }

            return result;
        }

        /// <summary>
        /// Calculates a hash (using SHA256) value of the provided PDF document.
        /// </summary>
        /// <param name="pdf">The PDF document to get the hash value for.</param>
        /// <param name="preservePdfAConformity">If true, it is tried to keep the PDF/A conformity while performing this action. Might lead to exceptions if not possible.</param>
        /// <returns>The hash value of the provided document or <c>null</c> if that could not be computed for any reason.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static byte[] GetDocumentContentHash(byte[] pdf, bool preservePdfAConformity = true)
        {
            LOGGER.Debug("  Getting document hash...");
            using (PdfReader reader = new PdfReader(pdf))
            {
                using (MemoryStream tempMemoryStream = new MemoryStream())
                {
                    // Nothing is added to the AcroForm; the stamper only reserves a signature so
                    // the range stream can be computed.
                    using (PdfStamper signatureStamper = GetSignatureStamper(reader, tempMemoryStream, preservePdfAConformity)) // no adding to AcroForm
                    {
                        try
                        {
                            PdfSignatureAppearance signatureAppearance = signatureStamper.SignatureAppearance;
                            signatureAppearance.CryptoDictionary =
                                new PdfSignature(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED)
                                    {
                                        Reason = signatureAppearance.Reason,
                                        Location = signatureAppearance.Location,
                                        Contact = signatureAppearance.Contact,
                                        Date = new PdfDate(signatureAppearance.SignDate)
                                    }; // see http://stackoverflow.com/questions/1936962/itextsharp-pdf-signing-date
                            // The size reserved for the signature Contents entry must match the
                            // size used when the real signature is later embedded. Otherwise the
                            // byte ranges differ and this hash will not fit the final document.
                            Dictionary<PdfName, int> exc = new Dictionary<PdfName, int> { { PdfName.CONTENTS, 16386 } };
                            // PreClose writes the document with a placeholder for Contents and
                            // fixes the byte range that excludes it. The digest below covers
                            // everything except that placeholder.
                            signatureAppearance.PreClose(exc);

                            // The hash covers the range stream of this temporary output, not the
                            // input bytes. It only matches a later signature if the same stamper
                            // settings (PDF/A or not, append mode) and the same signature
                            // dictionary values are used.
                            return DigestAlgorithms.Digest(signatureAppearance.GetRangeStream(), "SHA256");
                        }
                        catch (Exception e)
                        {
                            LOGGER.Error("Getting hash from PDF failed:", e);
                            return null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the permissions for a PDF document.
        /// Doc: https://developers.itextpdf.com/en/how-to-use-itext5/chapter-18-pdf-security-using-itext
        /// </summary>
        /// <param name="pdf">The PDF document on which the permissions should be changed.</param>
        /// <param name="permissions">The permissions to apply.</param>
        /// <returns>The document with applied permission settings.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static byte[] SetPermissions(byte[] pdf, PdfPermissions permissions)
        {
            if (pdf == null)
            {
                throw new ArgumentNullException(nameof(pdf));
            }

            // When no permission or password value is given, the input array itself is returned
            // unchanged, not a copy.
            if (!permissions.HasNonNullValues)
            {
                return pdf;
            }

            using (PdfReader reader = new PdfReader(pdf))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    // This static flag is process-wide and stays set after this call, so later
                    // readers anywhere in the process also ignore owner-password restrictions.
                    iTextSharp.text.pdf.PdfReader.unethicalreading = true;

                    // A value of 0 is taken to mean the PDF has no permission entry yet. All
                    // rights are granted first so that only the flags given in permissions end up
                    // restricted.
                    int existingPermissions = (int)reader.Permissions;
                    if (existingPermissions == 0)
                    {
                        // starting configuration flags from scratch, explicitly enable all rights first to change only the desired ones
                        // new PDF has neither Permissions, nor Owner/Document Open password
                        SetPermission(ref existingPermissions, PdfWriter.ALLOW_ASSEMBLY, nameof(PdfWriter.ALLOW_ASSEMBLY), true);
                        SetPermission(ref existingPermissions, PdfWriter.ALLOW_COPY, nameof(PdfWriter.ALLOW_COPY), true);
                        SetPermission(ref existingPermissions, PdfWriter.ALLOW_DEGRADED_PRINTING, nameof(PdfWriter.ALLOW_DEGRADED_PRINTING), true);
                        SetPermission(ref existingPermissions, PdfWriter.ALLOW_FILL_IN, nameof(PdfWriter.ALLOW_FILL_IN), true);
                        SetPermission(ref existingPermissions, PdfWriter.ALLOW_MODIFY_ANNOTATIONS, nameof(PdfWriter.ALLOW_MODIFY_ANNOTATIONS), true);
                        SetPermission(ref existingPermissions, PdfWriter.ALLOW_MODIFY_CONTENTS, nameof(PdfWriter.ALLOW_MODIFY_CONTENTS), true);
                        SetPermission(ref existingPermissions, PdfWriter.ALLOW_PRINTING, nameof(PdfWriter.ALLOW_PRINTING), true);
                        SetPermission(ref existingPermissions, PdfWriter.ALLOW_SCREENREADERS, nameof(PdfWriter.ALLOW_SCREENREADERS), true);
                    }
                    // Each null in permissions leaves that bit as it was (either read from the
                    // file or all granted above); only true or false values change it.
                    SetPermission(ref existingPermissions, PdfWriter.ALLOW_ASSEMBLY, nameof(PdfWriter.ALLOW_ASSEMBLY), permissions.AllowAssembly);
                    SetPermission(ref existingPermissions, PdfWriter.ALLOW_COPY, nameof(PdfWriter.ALLOW_COPY), permissions.AllowCopy);
                    SetPermission(ref existingPermissions, PdfWriter.ALLOW_DEGRADED_PRINTING, nameof(PdfWriter.ALLOW_DEGRADED_PRINTING), permissions.AllowDegradedPrinting);
                    SetPermission(ref existingPermissions, PdfWriter.ALLOW_FILL_IN, nameof(PdfWriter.ALLOW_FILL_IN), permissions.AllowFillIn);
                    SetPermission(ref existingPermissions, PdfWriter.ALLOW_MODIFY_ANNOTATIONS, nameof(PdfWriter.ALLOW_MODIFY_ANNOTATIONS), permissions.AllowModifyAnnotations);
                    SetPermission(ref existingPermissions, PdfWriter.ALLOW_MODIFY_CONTENTS, nameof(PdfWriter.ALLOW_MODIFY_CONTENTS), permissions.AllowModifyContents);
                    SetPermission(ref existingPermissions, PdfWriter.ALLOW_PRINTING, nameof(PdfWriter.ALLOW_PRINTING), permissions.AllowPrinting);
                    SetPermission(ref existingPermissions, PdfWriter.ALLOW_SCREENREADERS, nameof(PdfWriter.ALLOW_SCREENREADERS), permissions.AllowScreenreaders);

                    if (!string.IsNullOrEmpty(permissions.DocumentOpenPassword))
                    {
                        LOGGER.Info("Applying document open password to PDF.");
                    }

                    if (!string.IsNullOrEmpty(permissions.PermissionsPassword))
                    {
                        LOGGER.Info("Applying permission password to PDF.");
                    }

                    // An empty or null password is passed through as is, and the encryptor decides
                    // what a missing user or owner password means.
                    PdfEncryptor.Encrypt(reader, outStream, true, permissions.DocumentOpenPassword, permissions.PermissionsPassword, existingPermissions);

                    return outStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Sets a permission flag for a PDF if a new value is provided.
        /// </summary>
        /// <param name="currentPermissions">The current permissions flags; will be changed if <paramref name="newValue" /> is not <c>null</c>.</param>
        /// <param name="property">The permission property (flag) to modify.</param>
        /// <param name="propertyName">The name of the permission property (flag) to modify.</param>
        /// <param name="newValue">The new value of the property (flag).</param>
        private static void SetPermission(ref int currentPermissions, int property, string propertyName, bool? newValue)
        {
            // A null value means "keep unchanged", which is what allows partial permission
            // updates.
            if (newValue.HasValue)
            {
                LOGGER.Info($@"Setting {propertyName} permission of PDF to ""{newValue}"".");
                if (newValue.Value)
                {
                    // OR sets the bit. For example, 0 | ALLOW_PRINTING leaves only the printing
                    // bit set.
                    currentPermissions = currentPermissions | property;
                }
                else
                {
                    // AND with the complement clears only this bit and leaves every other flag as
                    // it was.
                    currentPermissions = currentPermissions & ~property;
                }
            }
            else
            {
                LOGGER.Debug(@"Keeping " + propertyName + @" permission of PDF unchanged.");
            }
        }

        /// <summary>
        /// Encrypts a PDF with an AES 256 algorithm and a document opening password and grants no permissions (except for (possibly remaining) previous permissions).
        /// </summary>
        /// <param name="pdf">The PDF document to encrypt.</param>
        /// <param name="documentOpenPassword">The document opening password.</param>
        /// <returns>The encrypted document.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException">If <paramref name="documentOpenPassword" /> is <c>null</c> or empty.</exception>
        public static byte[] EncryptPdfAes256(byte[] pdf, string documentOpenPassword)
        {
            if (pdf == null)
            {
                throw new ArgumentNullException(nameof(pdf));
            }

            if (string.IsNullOrEmpty(documentOpenPassword))
            {
                throw new ArgumentNullException(nameof(documentOpenPassword));
            }

            using (PdfReader reader = new PdfReader(pdf))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    // hackfix for signing also PDF which are not fully encrypted in the sense of PdfReader.IsOpenedWithFullPermissions
                    iTextSharp.text.pdf.PdfReader.unethicalreading = true;

                    // The same password is used as both user and owner password, and the
                    // document's current permission bits are carried over unchanged.
                    PdfEncryptor.Encrypt(reader, outStream, 3, documentOpenPassword, documentOpenPassword, (int)reader.Permissions);

                    return outStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Decrypts an encrypted PDF.
        /// Doc: https://developers.itextpdf.com/en/how-to-use-itext5/chapter-18-pdf-security-using-itext
        /// </summary>
        /// <param name="pdf">The PDF document to decrypt.</param>
        /// <param name="documentOpenPassword">The document opening password.</param>
        /// <returns>The decrypted document.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException">If <paramref name="documentOpenPassword" /> is <c>null</c> or empty.</exception>
        public static byte[] DecryptPdf(byte[] pdf, string documentOpenPassword)
        {
            if (pdf == null)
            {
                throw new ArgumentNullException(nameof(pdf));
            }

            if (string.IsNullOrEmpty(documentOpenPassword))
            {
                throw new ArgumentNullException(nameof(documentOpenPassword));
            }

            using (MemoryStream outStream = new MemoryStream())
            {
                // The password is turned into bytes with ASCII, so any character outside ASCII
                // becomes '?' and will not match a password containing it.
                using (PdfReader reader = new PdfReader(pdf, new ASCIIEncoding().GetBytes(documentOpenPassword)))
                {
                    try
                    {
                        // (for some reason, it is enough to say the document is NOT encrypted and decrypt it afterwards, otherwise an InvalidCastException is thrown)
                        System.Reflection.FieldInfo field = reader.GetType().GetField("encrypted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        field?.SetValue(reader, false);
                    }
                    catch (Exception ex)
                    {
                        LOGGER.Debug(@"Could not set ""encrypted"" field of PDF reader used for decryption to ""false"": " + ex.Message);
                    }

                    // hackfix for signing also PDF which are not fully encrypted in the sense of PdfReader.IsOpenedWithFullPermissions
                    iTextSharp.text.pdf.PdfReader.unethicalreading = true;

                    // now in memory newly created document is not encrypted anymore
                    using (PdfStamper stamper = GetStamper(reader, outStream, true, false))
                    {
                        stamper.Close();
                    }
                }

                return outStream.ToArray();
            }
        }

        /// <summary>
        /// Checks if a given PDF document is encrypted.
        /// </summary>
        /// <param name="documentBinary">The document.</param>
        /// <returns>true if the document is encrypted, false otherwise</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="documentBinary" /> is <c>null</c>.</exception>
        public static bool IsEncryptedPdf(byte[] documentBinary)
        {
            if (documentBinary == null)
            {
                throw new ArgumentNullException(nameof(documentBinary));
            }

            try
            {
                using (PdfReader reader = new PdfReader(documentBinary))
                {
                    // assuming unencrypted when document is readable
                    return !PdfEncryptor.IsFillInAllowed((int)reader.Permissions) && (reader.IsEncrypted() || !reader.IsOpenedWithFullPermissions);
                }
            }
            catch (BadPasswordException)
            {
                return true;
            }
            catch (InvalidPdfException ipdfe) when (ipdfe.Message.Contains("Unknown encryption type"))
            {
                return true;
            }
            catch (InvalidPdfException ipdfe) when (ipdfe.Message.Contains("PDF header signature not found"))
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts the text from all pages from the PDF.
        /// </summary>
        /// <param name="pdf">The PDF to extract all text from.</param>
        /// <returns>The text of the PDF.</returns>
        /// <exception cref="ArgumentNullException">If pdf is null.</exception>
        public static string ExtractTextFromPdf(byte[] pdf)
        {
            using (PdfReader reader = new PdfReader(pdf))
            {
                StringBuilder textContent = new StringBuilder();

                for (int pageNumber = 1; pageNumber <= reader.NumberOfPages; pageNumber++)
                {
                    textContent.Append(PdfTextExtractor.GetTextFromPage(reader, pageNumber));
                }

                return textContent.ToString();
            }
        }

        /// <summary>
        /// Extracts the text from a part/range of a PDF document into a string.
        /// Operation is case-sensitive. First page number is 1.
        /// </summary>
        /// <param name="pdf">The PDF document to take a part from.</param>
        /// <param name="firstPageNumber">The page number of the first page to extract. 1-based index.</param>
        /// <param name="lastPageNumber">The page number of the last page to extract. 1-based index.</param>
        /// <returns>The text of the resulting PDF part/range, <c>null</c> if the page number values are invalid for the document.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static string ExtractTextFromPdf(byte[] pdf, int firstPageNumber, int lastPageNumber)
        {
            using (PdfReader reader = new PdfReader(pdf))
            {
                // The range is inclusive and 1-based. An inverted or out-of-range request returns
                // null rather than throwing.
                if (firstPageNumber < 1 || firstPageNumber > lastPageNumber || lastPageNumber > reader.NumberOfPages)
                {
                    return null;
                }

                StringBuilder textContent = new StringBuilder();

                for (int pageNumber = firstPageNumber; pageNumber <= lastPageNumber; pageNumber++)
                {
                    textContent.Append(PdfTextExtractor.GetTextFromPage(reader, pageNumber));
                }

                return textContent.ToString();
            }
        }

        /// <summary>
        /// Extracts the text from a specified page.
        /// </summary>
        /// <param name="pdf">The document to read the data from.</param>
        /// <param name="pageNumber">The page number of the page to extract text from.</param>
        /// <returns>The text of the page or <c>null</c>.</returns>
        /// <exception cref="ArgumentNullException">If pdf is null.</exception>
        public static string ExtractTextFromPdf(byte[] pdf, int pageNumber)
        {
            using (PdfReader reader = new PdfReader(pdf))
            {
                // A page number outside the document returns null.
                if (pageNumber < 1 || pageNumber > reader.NumberOfPages)
                {
                    return null;
                }

                return PdfTextExtractor.GetTextFromPage(reader, pageNumber);
            }
        }

        /// <summary>
        /// Gets the AcroFields of a PDF document, formatted like a standard format object.
        /// </summary>
        /// <param name="pdf">The PDF document.</param>
        /// <returns>List of AcroFields.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static IList<AcroField> GetAcroFields(byte[] pdf)
        {
            List<AcroField> list = new List<AcroField>();

            using (PdfReader reader = new PdfReader(pdf))
            {
                AcroFields fields = reader.AcroFields;

                // Only the first widget (index 0) of each field is read for page, tab order and
                // position.
                foreach (KeyValuePair<string/*Includes position for multiple instances of the same form field*/, AcroFields.Item> field in fields.Fields)
                {
                    PdfDictionary fieldKeys = field.Value.GetValue(0);

                    AcroField fieldItem = new AcroField {Key = field.Key, Type = MapPdfType(fields.GetFieldType(field.Key))};
                    // The tooltip name (TU) is preferred as the display name, with the partial
                    // field name (T) as the fallback.
                    PdfString userName = fieldKeys.GetAsString(new PdfName("TU")) ?? fieldKeys.GetAsString(new PdfName("T"));
                    fieldItem.DisplayName = userName?.ToUnicodeString();

                    fieldItem.PageNumber = field.Value.GetPage(0);
                    fieldItem.TabOrder = field.Value.GetTabOrder(0);
                    fieldItem.ListItems = fields.GetAppearanceStates(field.Key);
                    AcroFields.FieldPosition fieldPosition = fields.GetFieldPositions(field.Key)[0];
                    // Top is used as the Y value, so the rectangle keeps PDF bottom-up
                    // coordinates. The cast to int truncates, for example 12.9 becomes 12.
                    fieldItem.Position = new System.Drawing.Rectangle(
                        (int)fieldPosition.position.Left,
                        (int)fieldPosition.position.Top,
                        (int)fieldPosition.position.Width,
                        (int)fieldPosition.position.Height);
                    list.Add(fieldItem);
                }
            }

            return list;
        }

        /// <summary>
        /// Gets the metadata info dictionary as string dictionary.
        /// String array entries with more than one value will be concatenated using comma separator.
        /// </summary>
        /// <param name="pdf">The PDF.</param>
        /// <returns>The info dictionary as dictionary.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static Dictionary<string, string> GetInfoDictionary(byte[] pdf)
        {
            using (PdfReader reader = new PdfReader(pdf))
            {
                // Info is read before the reader is disposed, and the returned dictionary stays
                // usable afterwards.
                return reader.Info;
            }
        }

        /// <summary>
        /// Creates new AcroFields inside a copy of the provided PDF document based on the provided placeholders.
        /// </summary>
        /// <param name="pdf">The PDF.</param>
        /// <param name="fieldPlaceholders">The field placeholders to derive AcroFields from.</param>
        /// <param name="pageOffset">An additional offset to the page number - mostly used when combining multiple documents into one.</param>
        /// <param name="preservePdfAConformity">If <c>true</c>, a possibly existing PDF/A conformity will be preserved.</param>
        /// <param name="signatureConflict">True if signature and other fields overlap</param>
        /// <returns>A new PDF containing the newly created AcroFields.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> or <paramref name="fieldPlaceholders" /> are <c>null</c>.</exception>
        public static byte[] CreateAcroFieldsFromPlaceholders(byte[] pdf, IEnumerable<Placeholder> fieldPlaceholders, int pageOffset, bool preservePdfAConformity, out bool signatureConflict)
        {
            LOGGER.Info($"    Creating Acrofields from field placeholders for document starting at page {pageOffset + 1} of combined PDF document...");
            if (fieldPlaceholders == null)
            {
                throw new ArgumentNullException(nameof(fieldPlaceholders));
            }

            // These are lazy queries, so each Any() and each page loop below enumerates
            // fieldPlaceholders again. Cast throws if an item's type does not match its
            // PlaceholderType.
            IEnumerable<PlaceholderSignature> signatures = fieldPlaceholders.Where(ph => ph.PlaceholderType == PlaceholderType.Signature).Cast<PlaceholderSignature>();
            IEnumerable<PlaceholderCheckbox> checkboxes = fieldPlaceholders.Where(ph => ph.PlaceholderType == PlaceholderType.Checkbox).Cast<PlaceholderCheckbox>();
            IEnumerable<PlaceholderText> texts = fieldPlaceholders.Where(ph => ph.PlaceholderType == PlaceholderType.Text).Cast<PlaceholderText>();

            IEnumerable<SignatureRelatedTextPlaceholder> signatureTexts =
                fieldPlaceholders
                    .Where(
                        ph =>
                            new[]
                                {
                                    PlaceholderType.Date, PlaceholderType.Location, PlaceholderType.LocationDate, PlaceholderType.SignatureInfo
                                }.Contains(ph.PlaceholderType))
                    .Cast<SignatureRelatedTextPlaceholder>();

            using (PdfReader reader = new PdfReader(pdf))
            {
                // If the PDF is already signed, adding non-signature fields would invalidate the
                // existing signatures. In that case the input is returned unchanged and the out
                // flag is set. Signature placeholders alone are still added.
                signatureConflict = (checkboxes.Any() || texts.Any() || signatureTexts.Any()) && reader.AcroFields.GetSignatureNames().Any();
                if (signatureConflict)
                {
                    return pdf;
                }

                using (MemoryStream outStream = new MemoryStream())
                {
                    using (PdfStamper stamper = GetStamper(reader, outStream, preservePdfAConformity))
                    {
                        bool pdfAStamper = stamper is PdfAStamper;

                        for (int currentPageNumber = 1; currentPageNumber <= reader.NumberOfPages; currentPageNumber++)
                        {
                            // The size includes rotation, so on a rotated page the height used for
                            // flipping Y is the height as the page is displayed.
                            Rectangle currentPageSizeWithRotation = reader.GetPageSizeWithRotation(currentPageNumber); // the neat distinction between PDF coordinates and iTextSharp coordinates...
                            #region insterting signature fields

                            // Placeholder page numbers count across the combined document.
                            // Subtracting pageOffset maps them to this document's pages. For
                            // example, with offset 3, placeholder page 5 is local page 2.
                            foreach (PlaceholderSignature field in signatures.Where(field => field.PageNumber == currentPageNumber + pageOffset))
                            {
                                float llx = field.PositionPointsWithOffset.X;
                                // Placeholder Y is measured from the top, while PDF coordinates
                                // start at the bottom. For example, on a page 842 high with Y =
                                // 100 and height 50, lly = 842 - 150 = 692 and ury = 742.
                                float lly = currentPageSizeWithRotation.Height - (field.PositionPointsWithOffset.Y + field.SizePoints.Height);
                                float urx = llx + field.SizePoints.Width;
                                float ury = lly + field.SizePoints.Height;
                                Rectangle fieldRectangle = new Rectangle(llx, lly, urx, ury, currentPageSizeWithRotation.Rotation);
                                // The name is built from the local page number, so it is the same
                                // whether or not the document is later combined with others.
                                string fieldName = Placeholder.ComputeUniqueIdentifier(field.PositionPoints, field.PageNumber - pageOffset, field.Label);

                                PushbuttonField pushbuttonField = new PushbuttonField(stamper.Writer, fieldRectangle, fieldName) { Font = FontHelper.CreateDefaultITextBaseFontInstance(pdfAStamper), Rotation = currentPageSizeWithRotation.Rotation };
                                LOGGER.Debug($"      Inserting new image AcroField named \"{pushbuttonField.FieldName}\" for placeholder {field.Value} on (relative) document page {currentPageNumber} at position ({fieldRectangle.Left}/{fieldRectangle.Top}) with preliminary size ({fieldRectangle.Width}/{fieldRectangle.Height}).");

                                PdfFormField formField = pushbuttonField.Field;
                                // All generated fields are read-only, so a viewer cannot edit
                                // them; this library fills them in.
                                formField.SetFieldFlags(PdfFormField.FF_READ_ONLY);
                                stamper.AddAnnotation(formField, currentPageNumber);
                            }

                            #endregion

                            #region insterting checkbox fields

                            foreach (PlaceholderCheckbox field in checkboxes.Where(field => field.PageNumber == currentPageNumber + pageOffset))
                            {
                                float llx = field.PositionPointsWithOffset.X;
                                float lly = currentPageSizeWithRotation.Height - (field.PositionPointsWithOffset.Y + field.SizePoints.Height);
                                float urx = llx + field.SizePoints.Width;
                                float ury = lly + field.SizePoints.Height;
                                Rectangle fieldRectangle = new Rectangle(llx, lly, urx, ury, currentPageSizeWithRotation.Rotation);

                                RadioCheckField radioCheckField = new RadioCheckField(stamper.Writer, fieldRectangle, field.Identifier, "Yes") { Font = FontHelper.CreateDefaultITextBaseFontInstance(pdfAStamper), CheckType = RadioCheckField.TYPE_CROSS, Checked = field.Checked, Rotation = currentPageSizeWithRotation.Rotation };
                                LOGGER.Debug($"      Inserting new checkbox AcroField named \"{radioCheckField.FieldName}\" for placeholder {field.Value} on (relative) document page {currentPageNumber} at position ({fieldRectangle.Left}/{fieldRectangle.Top}) with size ({fieldRectangle.Width}/{fieldRectangle.Height}).");

                                PdfFormField formField = radioCheckField.CheckField;
                                formField.SetFieldFlags(PdfFormField.FF_READ_ONLY);
                                stamper.AddAnnotation(formField, currentPageNumber);
                            }

                            #endregion

                            #region insterting text fields

                            foreach (PlaceholderText field in texts.Where(field => field.PageNumber == currentPageNumber + pageOffset))
                            {
                                float llx = field.PositionPointsWithOffset.X;
                                float lly = currentPageSizeWithRotation.Height - (field.PositionPointsWithOffset.Y + field.SizePoints.Height);
                                float urx = llx + field.SizePoints.Width;
                                float ury = lly + field.SizePoints.Height;
                                // Unlike the other field kinds, this rectangle is built without
                                // page rotation, and the text field does not get a Rotation
                                // setting.
                                Rectangle fieldRectangle = new Rectangle(llx, lly, urx, ury);

                                TextField textField = new TextField(stamper.Writer, fieldRectangle, field.ComputeUniqueIdentifier(pageOffset))
                                    {
                                        Font = FontHelper.CreateITextBaseFontInstance(field.UseSerifFont, pdfAStamper), FontSize = field.FontSize, Options = BaseField.MULTILINE
                                    };
                                LOGGER.Debug($"      Inserting new text AcroField named \"{textField.FieldName}\" for placeholder {field.Value} on document page {currentPageNumber} at position ({fieldRectangle.Left}/{fieldRectangle.Top}) with size ({fieldRectangle.Width}/{fieldRectangle.Height}).");

                                PdfFormField formField = textField.GetTextField();
                                formField.SetFieldFlags(PdfFormField.FF_READ_ONLY);
                                stamper.AddAnnotation(formField, currentPageNumber);
                            }

                            #endregion

                            #region insterting signature texts

                            foreach (SignatureRelatedTextPlaceholder field in signatureTexts.Where(field => field.PageNumber == currentPageNumber + pageOffset))
                            {
                                float llx = field.PositionPointsWithOffset.X;
                                // The height of signature-related text is fontSize + 1 rather than
                                // the placeholder height. For example, a 10-point font gives an
                                // 11-point high box that hangs down from Y.
                                float lly = currentPageSizeWithRotation.Height - (field.PositionPointsWithOffset.Y + field.FontSize + 1);
                                float urx = llx + field.SizePoints.Width;
                                float ury = lly + field.FontSize + 1;
                                Rectangle fieldRectangle = new Rectangle(llx, lly, urx, ury, currentPageSizeWithRotation.Rotation);

                                TextField textField = new TextField(stamper.Writer, fieldRectangle, field.ComputeUniqueIdentifier(pageOffset))
                                    {
                                        Font = FontHelper.CreateITextBaseFontInstance(field.UseSerifFont, pdfAStamper), FontSize = field.FontSize, BorderWidth = 0f, Rotation = currentPageSizeWithRotation.Rotation
                                    };
                                LOGGER.Debug($"      Inserting new text AcroField named \"{textField.FieldName}\" for placeholder {field.Value} on document page {currentPageNumber} at position ({fieldRectangle.Left}/{fieldRectangle.Top}) with size ({fieldRectangle.Width}/{fieldRectangle.Height}).");

                                PdfFormField formField = textField.GetTextField();
                                formField.SetFieldFlags(PdfFormField.FF_READ_ONLY);
                                stamper.AddAnnotation(formField, currentPageNumber);
                            }

                            #endregion
                        }

                        // Writing the Info dictionary back makes the stamper produce the ID entry,
                        // as the existing comment notes.
                        stamper.MoreInfo = reader.Info; // fix empty ID for Security V 5
                        // Full compression applies to the whole output, including objects written
                        // by this stamper.
                        stamper.SetFullCompression();
                        stamper.Close();

                        return outStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Checks if the provided acroField exists in a copy of the given document and contains any value.
        /// </summary>
        /// <param name="pdf">The PDF to check the AcroField for.</param>
        /// <param name="acroFieldName">The unique identifier of the field to check.</param>
        /// <returns><c>true</c> if AcroField could be found and is not empty.</returns>
        public static bool HasNonEmptyFieldValue(byte[] pdf, string acroFieldName)
        {
            using (PdfReader reader = new PdfReader(pdf))
            {
                if (reader.AcroFields.GetFieldItem(acroFieldName) == null)
                {
                    LOGGER.Debug(@"    No AcroField named """ + acroFieldName + @""" already in PDF.");
                    return false;
                }

                return !string.IsNullOrEmpty(reader.AcroFields.GetField(acroFieldName));
            }
        }

        /// <summary>
        /// Gets an image of a signature from a provided signed PDF document.
        /// </summary>
        /// <param name="pdf">The PDF to check the AcroField for a signature and an image.</param>
        /// <param name="acroFieldName">The name of the AcroField.</param>
        /// <param name="backgroundColor">The color to set the background of the extracted image to; default is <see cref="Color.Empty" />.</param>
        /// <returns>The byte array of the image if the image could be extracted.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> or <paramref name="acroFieldName" /> are <c>null</c>.</exception>
        public static byte[] GetSignatureImageAsPng(byte[] pdf, string acroFieldName, Color backgroundColor)
        {
            using (PdfReader reader = new PdfReader(pdf))
            {
                SignatureImageExtraction extraction = new SignatureImageExtraction(reader);
                // An unknown signature name returns null, not an empty array.
                if (!reader.AcroFields.GetSignatureNames().Contains(acroFieldName))
                {
                    LOGGER.Warn("Provided PDF does not contain a signature field named \"" + acroFieldName + "\"! Cannot create an image of its content!");
                    return null;
                }

                PdfImageObject extractedImage = extraction.ExtractImage(acroFieldName);
                if (extractedImage == null)
                {
                    return null;
                }

                using (Image img = extractedImage.GetDrawingImage())
                {
                    using (Bitmap bitmap = new Bitmap(img))
                    {
                        // MakeTransparent without an argument uses the bitmap's lower-left pixel
                        // as the transparent color.
                        bitmap.MakeTransparent();

                        byte[] result;
                        // Color.Empty means "keep transparency". Any other color fills the
                        // transparent areas.
                        if (backgroundColor == Color.Empty)
                        {
                            result = bitmap.ToByteArray(ImageFormat.Png);
                        }
                        else
                        {
                            using (Bitmap newImage = new Bitmap(bitmap.Width, bitmap.Height))
                            {
                                using (Graphics gfx = Graphics.FromImage(newImage))
                                {
                                    gfx.Clear(backgroundColor);
                                    gfx.DrawImage(bitmap, 0, 0);

                                    result = newImage.ToByteArray(ImageFormat.Png);
                                }
                            }
                        }

                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Gets all signature image fields from a PDF.
        /// </summary>
        /// <param name="pdf">The PDF.</param>
        /// <returns>List with all signature image fields from a PDF.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="pdf" /> is <c>null</c>.</exception>
        public static IList<SignatureImage> ExtractAllSignatureImages(byte[] pdf)
        {
            List<SignatureImage> images = new List<SignatureImage>();
            using (PdfReader reader = new PdfReader(pdf))
            {
                for (int i = 1; i <= reader.NumberOfPages; i++)
                {
                    PdfArray annotsList = reader.GetPageN(i).GetAsArray(PdfName.ANNOTS);
                    if (annotsList == null)
                    {
                        // no annotations on this page; nothing to do
                        continue;
                    }

                    Rectangle pageSize = reader.GetPageSize(i);

                    for (int k = 0; k < annotsList.Size; k++)
                    {
                        PdfDictionary widgetDict = annotsList.GetAsDict(k);
                        // Reference comparison of the PdfName objects relies on these entries
                        // resolving to the same static name instances.
                        if (widgetDict.Get(PdfName.SUBTYPE) == PdfName.WIDGET && widgetDict.Get(PdfName.FT) == PdfName.SIG)
                        {
                            // The image is read only from this fixed appearance path. Signatures
                            // whose appearance is built differently are skipped with an info log.
                            PdfObject img1 = widgetDict.Get("AP/N/Resources/XObject/FRM/Resources/XObject/n2/Resources/XObject/img1");

                            if (img1 == null)
                            {
                                LOGGER.Info($"Image object missing for one of the signatures on page {i}! Cannot extract its image.");
                                continue;
                            }

                            // If Rect is missing, the image is still returned at position 0/0.
                            float left = 0f, llBottomUpAligned = 0f;

                            PdfArray rect = (PdfArray)widgetDict.Get(PdfName.RECT);
                            if (rect == null)
                            {
                                LOGGER.Warn($"RECT-Key missing for one of the signatures on page {i}! Cannot set its position!");
                            }
                            else
                            {
                                left = (float)((PdfNumber)rect[0]).DoubleValue;
                                // Position is reported as the distance of the lower-left corner
                                // from the top of the page. For example, with page height 842 and
                                // rect bottom 100, the value is 742.
                                llBottomUpAligned = pageSize.Height - (float)((PdfNumber)rect[1]).DoubleValue;
                            }

                            LOGGER.Debug($"A signature image found on lower left corner position {left}/{llBottomUpAligned} of page {i}.");
                            images.Add(new SignatureImage(i, new PointF(left, llBottomUpAligned), img1.ToBitmap()));
                        }
                    }
                }

                return images;
            }
        }

        /// <summary>
        /// Finds the empty (free) spaces in supplied <paramref name="pdf"/> page.
        /// 
        /// Source: http://www.vbforums.com/showthread.php?750588-VB-NET-How-to-find-empty-spaces-in-a-PDF
        /// </summary>
        /// <returns>A list of all empty (free) spaces on the supplied page.</returns>
        public static List<RectangleF> FindEmptySpaces(byte[] pdf, int pageNumber, float minWidth, float minHeight)
        {
            using (PdfReader reader = new PdfReader(pdf))
            {
                // The search area is the crop box, so content outside the visible region is not
                // considered.
                Rectangle size = reader.GetCropBox(pageNumber);
                FreeSpaceFinder freeSpaceFinder = new FreeSpaceFinder(new System.util.RectangleJ(size.Left, size.Bottom, size.Width, size.Height), minWidth, minHeight);

                PdfReaderContentParser parser = new PdfReaderContentParser(reader);
                parser.ProcessContent(pageNumber, freeSpaceFinder);
                return freeSpaceFinder.FreeSpaces.Select(s => new RectangleF(s.X, s.Y, s.Width, s.Height)).ToList();
            }
        }

        /// <summary>
        /// List and combo fields both map to List; any type not handled here maps to Other.
        /// </summary>
        private static AcroFieldType MapPdfType(int type)
        {
            switch (type)
            {
                case AcroFields.FIELD_TYPE_TEXT:
                    return AcroFieldType.Text;
                case AcroFields.FIELD_TYPE_CHECKBOX:
                    return AcroFieldType.Checkbox;
                case AcroFields.FIELD_TYPE_RADIOBUTTON:
                    return AcroFieldType.RadioButton;
                case AcroFields.FIELD_TYPE_LIST:
                case AcroFields.FIELD_TYPE_COMBO:
                    return AcroFieldType.List;
                case AcroFields.FIELD_TYPE_SIGNATURE:
                    return AcroFieldType.Signature;
            }

            return AcroFieldType.Other;
        }

        /// <summary>
        /// Gets a list of detailed information about the certificate(s) used to sign the PDF (of the last signature, if multiple are present).
        /// </summary>
        /// <param name="pdf">The PDF document to get the certificates from.</param>
        /// <returns>List of certificates, possibly empty.</returns>
        /// <exception cref="ArgumentNullException">If pdf is null.</exception>
        public static IList<X509CertificateDetails> GetCertificateDetails(byte[] pdf)
        {
            List<X509CertificateDetails> certificates = new List<X509CertificateDetails>();

            IList<X509Certificate> signatureCertificates = GetPdfSignatureCertificates(pdf);
            foreach (X509Certificate certificate in signatureCertificates)
            {
                certificates.Add(new X509CertificateDetails(certificate));
            }

            return certificates;
        }

        /// <summary>
        /// Gets the certificates of the signatures of a PDF.
        /// </summary>
        /// <param name="pdf">The PDF to take the signature certificates from.</param>
        /// <returns>A list of all certificates of the PDF signature, if any.</returns>
        /// <exception cref="ArgumentNullException">If pdf is null.</exception>
        private static IList<X509Certificate> GetPdfSignatureCertificates(byte[] pdf)
        {
            // All signatures are visited, not only the last one, so certificates from every
            // signature are returned in field order.
            using PdfReader reader = new PdfReader(pdf);
            AcroFields af = reader.AcroFields;
            List<string> names = af.GetSignatureNames();
            List<X509Certificate> certificateList = new List<X509Certificate>();

            foreach (string name in names)
            {
                // Contents holds the raw CMS signature, which is parsed directly from the original
                // string bytes.
                CmsSignedData data = new CmsSignedData(af.GetSignatureDictionary(name).GetAsString(PdfName.CONTENTS).GetOriginalBytes());

                IX509Store x509Certs = data.GetCertificates("COLLECTION");

                foreach (SignerInformation signerInfo in data.GetSignerInfos().GetSigners())
                {
                    // Only the first stored certificate that matches each signer ID is taken. If
                    // the store holds no match, indexing the empty list throws.
                    X509Certificate cert = (X509Certificate)new System.Collections.ArrayList(x509Certs.GetMatches(signerInfo.SignerID))[0];

                    certificateList.Add(cert);
                }
            }

            return certificateList;
        }
    }
}
