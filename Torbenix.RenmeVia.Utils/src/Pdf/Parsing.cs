/*
 * Reads PDF binaries with iTextSharp and turns text markers found on each page into placeholder or
 * signature objects whose positions are measured from the top of the page. The advanced path first
 * collects rounded positions of already embedded signature fields, grouped by page. It then scans
 * each page with a fresh strategy, builds a typed placeholder for every hit and marks signature
 * placeholders whose rounded position matches an embedded one, before sorting the result. The
 * simple path reads comma-separated coordinate strings and applies caller-supplied offsets and
 * sizes. The only state shared between calls is the logger.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Common.Logging;
using iTextSharp.text;
using iTextSharp.text.exceptions;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using Torbenix.RenmeVia.Utils.Pdf.Helpers;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;
using Torbenix.RenmeVia.Utils.Pdf.Models.Parsing;
using Torbenix.RenmeVia.Utils.Pdf.Types;
using Rectangle = iTextSharp.text.Rectangle;

namespace Torbenix.RenmeVia.Utils.Pdf
{
    /// <summary>
    /// Contains methods used for parsing a PDF document.
    /// </summary>
    public static class Parsing
    {
        /// <summary>
        /// Static logger shared by all methods; its levels separate per-page detail (Debug) from
        /// per-document summaries (Info).
        /// </summary>
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(Parsing));

        /// <summary>
        /// Parses the given PDF (independently parsed single bin/dok report files) and returns the positions of "¿" in it as a list of those.
        /// </summary>
        /// <param name="reportBinary">Report binary.</param>
        public static IList<SignatureField> GetSignaturesfromReport(byte[] reportBinary)
        {
            // open the reader
            using (var reader = new PdfReader(reportBinary))
            {
                // Create a reader for content and extraction strategy for placeholders
                var parser = new PdfReaderContentParser(reader);

                // One strategy instance is reused for every page, so its Signatures list grows
                // across the whole document instead of being reset per page.
                var strategy = new SignaturesTextExtractionStrategy();

                for (var pageNo = 1; pageNo <= reader.NumberOfPages; pageNo++)
                {
                    // The unrotated page size is used here, whereas the other two parsing methods
                    // use GetPageSizeWithRotation.
                    var pageSize = reader.GetPageSize(pageNo);
                    // PageSize and PageNumber must be set before ProcessContent so that the
                    // signatures found on this page are tagged with the right page and dimensions.
                    strategy.PageSize = new SizeF(pageSize.Width, pageSize.Height);
                    strategy.PageNumber = pageNo;

                    // Search for signature characters.
                    parser.ProcessContent(pageNo, strategy);
                }

                // The list collected over all pages is returned as it stands, with no sorting.
                return strategy.Signatures;
            }
        }

        /// <summary>
        /// Reads the placeholders of a combined PDF document and adds them to the combination configuration.
        /// </summary>
        public static List<Placeholder> ParseAdvancedPlaceholders(byte[] pdf)
        {
            // Null or zero-length input is rejected before any reader is opened.
            if (pdf == null || pdf.LongLength == 0)
            {
                throw new ArgumentException("No PDF binary provided!");
            }

            LOGGER.Info("Parsing the document placeholders...");

            List<Placeholder> placeholders = new List<Placeholder>();

            // open the reader
            using (var reader = new PdfReader(pdf))
            {
                // Collected once, before the page loop. Failures inside are logged and swallowed,
                // so an unreadable form yields an empty dictionary and no placeholder is then
                // marked as embedded.
                Dictionary<int, List<string>> alreadyEmbeddedSignaturesPlaceholderPositions = GetPlaceholderPositionsOfEmbeddedSignatures(reader);

                // Loop over all pages in the document to process contents of it
                var parser = new PdfReaderContentParser(reader);
                for (int pageNo = 1; pageNo <= reader.NumberOfPages; pageNo++)
                {
                    LOGGER.Info(string.Format("Processing page {0} of {1}...", pageNo, reader.NumberOfPages));
                    // The rotated size is used so that the height used for the y inversion matches
                    // the page as displayed.
                    var pageSize = reader.GetPageSizeWithRotation(pageNo);
                    var pageSizeSizeF = new SizeF(pageSize.Width, pageSize.Height);
                    LOGGER.Debug(string.Format("  Page height is {0} points, width is {1} points.", pageSizeSizeF.Height, pageSizeSizeF.Width));
                    
                    // Build list of parsing identifiers for all defined placeholders
                    IEnumerable<string> placeholderParsingIdentifiers = PlaceholderTypes.All.Select(type => Placeholder.DetermineParsingIdentifier(type));

                    // A new strategy is created for each page, so PlaceholdersFound holds only
                    // this page's hits. It searches for every identifier derived from
                    // PlaceholderTypes.All.
                    var advancedPlaceholderStrategy = parser.ProcessContent(pageNo, new AdvancedPlaceholderStrategy(placeholderParsingIdentifiers));
                    string logStatement = string.Format("  {0} placeholder(s) with identifier {1} found on page {2}.",
                        advancedPlaceholderStrategy.PlaceholdersFound.Count, string.Join(" or ", placeholderParsingIdentifiers.Select(i => "\"" + i + "\"")), pageNo);
                    // Pages with hits are logged at Info level; empty pages only at Debug, which
                    // keeps logs for long documents short.
                    if (advancedPlaceholderStrategy.PlaceholdersFound.Count > 0)
                    {
                        LOGGER.Info(logStatement);
                    }
                    else
                    {
                        LOGGER.Debug(logStatement);
                    }
                    
                    foreach (RawPlaceholder pdfPlaceholderWithPosition in advancedPlaceholderStrategy.PlaceholdersFound)
                    {
                        LOGGER.Debug(string.Format("  Processing placeholder \"{0}\" with coordinates x/y = {1}/{2}...", pdfPlaceholderWithPosition.Text,
                            pdfPlaceholderWithPosition.Coordinates.X, pdfPlaceholderWithPosition.Coordinates.Y));

                        // Converts the bottom-up y coordinate to top-down. A
                        // PlaceholderFormatException thrown here is not caught in this method, so
                        // one malformed placeholder aborts the whole parse.
                        var placeholder = CreatePlaceholderObject(pdfPlaceholderWithPosition, pageNo, pageSizeSizeF);

                        // Mark signature which are already embedded in document.
                        if (placeholder is PlaceholderSignature signaturePlaceholder)
                        {
                            // Only signature placeholders are compared against embedded fields;
                            // every other type is added unchanged.
                            CheckIfSignatureAlreadyEmbedded(signaturePlaceholder, alreadyEmbeddedSignaturesPlaceholderPositions);
                        }

                        placeholders.Add(placeholder);
                    }
                }
            }

            LOGGER.Info("Finished parsing placeholders.");

            // Sort keys in order are sequence number, page, top-down Y, then X. Placeholders that
            // are not ComplexPlaceholder count as sequence 0, so a complex placeholder with
            // sequence 2 on page 1 sorts after a plain placeholder on page 3.
            placeholders = placeholders.OrderBy(ph => (ph as ComplexPlaceholder)?.SequenceNumber ?? 0).ThenBy(ph => ph.PageNumber).ThenBy(ph => ph.PositionPointsWithOffset.Y).ThenBy(ph => ph.PositionPointsWithOffset.X).ToList();

            return placeholders;
        }

        /// <summary>
        /// Parses the PDF document for simple placeholders. This method provides legacy compatibility.
        /// </summary>
        /// <param name="pdf">The PDF binary</param>
        /// <param name="parsingIdentifier">The parsing identifier.</param>
        /// <param name="offsetPointsX">The offset points x.</param>
        /// <param name="offsetPointsY">The offset points y.</param>
        /// <param name="widthPoints">The width points.</param>
        /// <param name="heightPoints">The height points.</param>
        /// <param name="label">The signature's label.</param>
        /// <param name="mandatory">Flag, whether signing is mandatory.</param>
        /// <param name="rotated">if set to <c>true</c> [rotated].</param>
        /// <returns></returns>
        public static List<SimpleSignaturePlaceholder> ParseSimpleSignaturePlaceholders(byte[] pdf, string parsingIdentifier,
            int offsetPointsX, int offsetPointsY, int widthPoints, int heightPoints,
            string label, bool mandatory, bool rotated)
        {
            // Legacy path: one identifier and fixed size, offsets, label and flags apply to every
            // hit found.
            LOGGER.Debug("ParseSimpleSignaturePlaceholders method called with parsingIdentifier \"" + parsingIdentifier + "\".");
            var placeholders = new List<SimpleSignaturePlaceholder>();

            // open the reader
            using (var reader = new PdfReader(pdf))
            {
                // process each page
                var parser = new PdfReaderContentParser(reader);
                for (int pageNo = 1; pageNo <= reader.NumberOfPages; pageNo++)
                {
                    // A fresh strategy per page, so PlaceholderCoordinates holds only this page's
                    // entries.
                    var simpleParsingStrategy = parser.ProcessContent(pageNo, new SimplePlaceholderStrategy(parsingIdentifier));
                    var pageSize = reader.GetPageSizeWithRotation(pageNo);

                    if (simpleParsingStrategy.PlaceholdersFound)
                    {
                        // Each entry is expected to be a string of at least three comma-separated
                        // integers. Fewer parts, or non-numeric parts, make the indexing or
                        // Convert.ToInt32 throw and end the parse.
                        for (int i = 0; i < simpleParsingStrategy.PlaceholderCoordinates.Count; i++)
                        {
                            // split positions of placeholders
                            string[] coordinateParts = ((string)simpleParsingStrategy.PlaceholderCoordinates[i]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                            // consider y coordinate as it is saved from bottom up in pdf document
                            // but the necessary position is calculated from top
                            int torbenixY = (int)pageSize.Height - Convert.ToInt32(coordinateParts[2]);
                            // Element 1 is the x coordinate, used as is. Element 0 is passed
                            // through unchanged as the seventh constructor argument.
                            int torbenixX = Convert.ToInt32(coordinateParts[1]);

                            LOGGER.Debug(string.Format("Creating signature configuration at position x/y = {0}/{1}.", torbenixX, torbenixY));
                            // Example: a page height of 842 and a raw y of 100 give torbenixY 742.
                            // With heightPoints 50 and offsetPointsY 10, y becomes 742 - 40 = 702,
                            // so the box's top edge lies 50 points above the marker's baseline,
                            // shifted down by the offset. A raw x of 72 with offsetPointsX 5 gives
                            // 77. Height is passed before width.
                            placeholders.Add(new SimpleSignaturePlaceholder(torbenixX + offsetPointsX, torbenixY - (heightPoints - offsetPointsY), heightPoints, widthPoints, label, pageNo, Convert.ToInt32(coordinateParts[0]),
                                mandatory, rotated, Convert.ToInt32(pageSize.Height), Convert.ToInt32(pageSize.Width)));
                        }
                    }
                }
            }

            return placeholders;
        }

        /// <summary>
        /// Builds a map from page number to the rounded, serialized placeholder positions stored in
        /// existing signature fields. The outer catch guards access to the form fields; the inner
        /// catch skips a single faulty signature. Either way, whatever was gathered so far is
        /// returned.
        /// </summary>
        private static Dictionary<int, List<string>> GetPlaceholderPositionsOfEmbeddedSignatures(PdfReader reader)
        {
            LOGGER.Debug("Looking for already embedded signatures...");

            var result = new Dictionary<int, List<string>>();

            try
            {
                var acroFields = reader.AcroFields;
                List<string> signatureNames = acroFields.GetSignatureNames();

                if (signatureNames.Count == 0)
                {
                    LOGGER.Info("No already embedded signatures in PDF binary.");
                    return result;
                }

                LOGGER.Info(string.Format("{0} already embedded signature(s) in PDF binary.", signatureNames.Count));

                foreach (string signatureName in signatureNames)
                {
                    try
                    {
                        // Uses the page of the field's first widget. A field with no positions
                        // throws here, and the inner catch then skips that signature.
                        int page = acroFields.GetFieldPositions(signatureName)[0].page;
                        LOGGER.Debug(string.Format("  Processing signature \"{0}\" on page {1}...", signatureName, page));

                        PdfDictionary signatureDictionary = acroFields.GetSignatureDictionary(signatureName);

                        if (signatureDictionary == null)
                        {
                            LOGGER.Warn(string.Format("No PDF dictionary exists for embedded signature \"{0}\" on page {1}! Signature will not be marked as embedded!", signatureName, page));
                            continue;
                        }

                        // The position is read from a custom /PlaceholderPosition entry in the
                        // signature dictionary. Signatures without it cannot be matched and are
                        // skipped with a warning.
                        var placeholderPosition =
                            signatureDictionary.GetAsString(new PdfName("PlaceholderPosition"));

                        if (placeholderPosition == null)
                        {
                            LOGGER.Warn(string.Format("No \"{0}\" entry stored in PDF dictionary of embedded signature \"{1}\" on page {2}! Signature will not be marked as embedded!", "PlaceholderPosition", signatureName, page));
                            continue;
                        }

                        // The position is deserialized and serialized again with rounding enabled,
                        // so it can be compared as a string with the placeholder position rounded
                        // the same way in CheckIfSignatureAlreadyEmbedded.
                        var pointPosition = Biometrics.DeserializePlaceholderPosition(placeholderPosition.ToString());
                        var roundedPointPosition = Biometrics.SerializePlaceholderPosition(pointPosition, true);

                        LOGGER.Debug(string.Format("    Signature field has position {0}. Adding it to list of embedded signatures of page {1} rounded to {2}.", placeholderPosition, page, roundedPointPosition));

                        // Creates the page's list on first use; several signatures on one page
                        // share that list.
                        if (!result.ContainsKey(page))
                        {
                            result.Add(page, new List<string>());
                        }

                        result[page].Add(roundedPointPosition);
                    } catch (Exception ex)
                    {
                        LOGGER.Error("Exception when processing embedded signature \"" + signatureName + "\" in PDF binary! Signature will not be marked as embedded!", ex);
                    }
                }

                LOGGER.Debug("Finished processing already embedded signature(s).");

            }
            catch (Exception e)
            {
                LOGGER.Error("Exception when checking existing signatures in PDF binary!", e);
            }

            return result;
        }

        /// <summary>
        /// Sets AlreadyEmbedded on the placeholder by exact string comparison of rounded positions
        /// on the same page. A null or empty map always leads to false.
        /// </summary>
        private static void CheckIfSignatureAlreadyEmbedded(PlaceholderSignature signaturePlaceholder, Dictionary<int, List<string>> embeddedSignaturePlaceholderPositions)
        {
            if (embeddedSignaturePlaceholderPositions == null || embeddedSignaturePlaceholderPositions.Count == 0)
            {
                LOGGER.Debug("    No placeholder positions of already embedded signatures have been found in document anyway. Signature is NOT already embedded.");
                signaturePlaceholder.AlreadyEmbedded = false;
                return;
            }

            // Uses PositionPoints, not the offset position used for sorting, and the same rounding
            // as the embedded positions, so small coordinate differences still match.
            var serializationRoundedPosition = Biometrics.SerializePlaceholderPosition(signaturePlaceholder.PositionPoints, true);
            LOGGER.Debug(string.Format("    Now looking up current placeholder's rounded position \"{0}\" in rounded placeholder positions of already embedded fields on page {1}...", serializationRoundedPosition, signaturePlaceholder.PageNumber));

            // Rounded position matches: Signature already embedded!
            if (embeddedSignaturePlaceholderPositions.ContainsKey(signaturePlaceholder.PageNumber) && embeddedSignaturePlaceholderPositions[signaturePlaceholder.PageNumber].Contains(serializationRoundedPosition))
            {
                // Only a match on the same page counts; an equal position on another page does
                // not.
                LOGGER.Debug("    Matching position found. Tagging placeholder \"" + signaturePlaceholder.Value + "\" as already having a corresponding field embedded.");
                signaturePlaceholder.AlreadyEmbedded = true;
                return;
            }

            LOGGER.Debug("    NO matching position found for placeholder \"" + signaturePlaceholder.Value + "\". NO corresponding field already embedded.");
            // Explicitly reset to false, so a stale value on the object is overwritten.
            signaturePlaceholder.AlreadyEmbedded = false;
        }

        /// <summary>
        /// Maps a raw hit to a concrete placeholder type by its identifier. Every exception raised
        /// while doing so leaves this method as a PlaceholderFormatException.
        /// </summary>
        private static Placeholder CreatePlaceholderObject(RawPlaceholder rawPlaceholder, int pageNumber, SizeF pageSize)
        {
            // PDF y grows upward from the bottom. Example: a raw y of 100 on an 842-point page
            // becomes 742 from the top.
            var convertedPointPosition = new PointF(rawPlaceholder.Coordinates.X, pageSize.Height - rawPlaceholder.Coordinates.Y);
            LOGGER.Debug(string.Format("    Inverted y-coordinate according to page height is {0}.", convertedPointPosition.Y));

            try
            {
                // Built before the switch, so failures while parsing the text into properties are
                // also wrapped by the catch below.
                var placeholderProperties = new Placeholder.Properties(rawPlaceholder.Text, pageNumber, pageSize, convertedPointPosition);

                // Identifiers are matched case-sensitively; each known one maps to exactly one
                // placeholder class.
                switch (rawPlaceholder.Identifier)
                {
                    case "D":
                        return new PlaceholderDate(placeholderProperties);

                    case "CP":
                        return new PlaceholderContactPicker(placeholderProperties);

                    case "L":
                        return new PlaceholderLocation(placeholderProperties);

                    case "LD":
                        return new PlaceholderLocationDate(placeholderProperties);

                    case "SI":
                        return new PlaceholderSignatureInfo(placeholderProperties);

                    case "S":
                        return new PlaceholderSignature(placeholderProperties);

                    case "C":
                        // Checkboxes are always created with the flag set to false here.
                        return new PlaceholderCheckbox(placeholderProperties, false);
                    
                    case "T":
                        return new PlaceholderText(placeholderProperties);

                    default:
                        // An unknown identifier throws a plain Exception, which the catch below
                        // converts into a PlaceholderFormatException.
                        throw new Exception("Invalid parsing identifier \"" + rawPlaceholder.Identifier + "\"!");
                }
            }
            catch (Exception ex)
            {
                LOGGER.Error("Creation of placeholder object \"" + rawPlaceholder.Text + "\" failed!", ex);

                // An existing PlaceholderFormatException is rethrown unchanged so its message is
                // kept; any other exception is wrapped with the raw text and page number.
                if (ex is PlaceholderFormatException)
                {
                    throw;
                }
                else
                {
                    throw new PlaceholderFormatException($"Parsing identifier \"{rawPlaceholder.Text}\" on page {pageNumber} of combined documents has invalid parameters! Check the documentation for the correct format!", ex);
                }
            }
        }
    }
}
