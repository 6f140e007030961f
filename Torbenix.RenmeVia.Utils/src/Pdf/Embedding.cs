using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common.Logging;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.Ink;
using Torbenix.RenmeVia.Utils.Graphics;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static;
using Torbenix.RenmeVia.Utils.Pdf.Helpers;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;
using Torbenix.RenmeVia.Utils.Pdf.Models.Parsing;
using Torbenix.RenmeVia.Utils.Pdf.Models.Signing;
using Torbenix.RenmeVia.Utils.Security;
using PdfReader = iTextSharp.text.pdf.PdfReader;
using Rectangle = iTextSharp.text.Rectangle;
using Font = iTextSharp.text.Font;

namespace Torbenix.RenmeVia.Utils.Pdf
{
	/// <summary>
	/// Static entry points that load a PDF byte array, change it through a PdfStamper and return
	/// the new document as a fresh byte array. The input array is never written to.
	/// </summary>
	public static class Embedding
	{
		#region Logger
		private static readonly ILog LOGGER = LogManager.GetLogger(typeof(Embedding));
		#endregion

		public static byte[] AddFieldsData(byte[] pdf, FieldsData fieldsData, EmbeddingOptions embeddingOptions, SignatureServiceConfiguration signatureServiceConfiguration)
		{
			if (pdf == null)
			{
				throw new ArgumentNullException("pdf");
			}

			if (fieldsData == null)
			{
				throw new ArgumentNullException("fieldsData");
			}

			if (embeddingOptions == null)
			{
				throw new ArgumentNullException("embeddingOptions");
			}

			// First check if there's anything to embed in the first place.
			int fieldsCount = (fieldsData.Checkboxes?.Count ?? 0)
				+ (fieldsData.Comments?.Count ?? 0)
				+ (fieldsData.SignatureRelatedFields?.Count ?? 0)
				+ (fieldsData.Signatures?.Count ?? 0)
				+ (fieldsData.TextFields?.Count ?? 0);
			if (fieldsCount == 0)
			{
				LOGGER.Info("Keeping document unchanged, since there is no fields data to embed anyway.");
				return pdf;
			}

			using (PdfReader pdfReader = new PdfReader(pdf))
			using (MemoryStream newPdfStream = new MemoryStream())
			using (PdfStamper stamper = General.GetStamper(pdfReader, newPdfStream, embeddingOptions.PreservePdfAConformity, true))
			{
				LOGGER.Info("Adding fields data now. Document is " + (stamper is PdfAStamper ? "a" : "no") + " PDF/A document...");

				AddComments(stamper, fieldsData.Comments);
				SetCheckboxFieldValues(stamper, fieldsData.Checkboxes);
				SetTextFieldValues(stamper, fieldsData.TextFields);
				SetSignatureRelatedFieldValues(stamper, fieldsData.SignatureRelatedFields);
				// The form field changes are written out first. Signing then runs on the resulting
				// bytes in a second pass, because signing has to come last for the signature to
				// cover everything.
				if (embeddingOptions.SignDocument == false)
				{
					// Embed signature images directly only if we don't sign the PDF anyway. Otherwise the images would be removed by the signing algorithm agaiunst our wish.
					EmbedSignatureImages(stamper, fieldsData.Signatures);
				}

				// The stamper must be closed before ToArray. Otherwise the output stream does not
				// yet hold the complete document.
				stamper.Close();
				pdf = newPdfStream.ToArray();
			}

			if (embeddingOptions.SignDocument == true)
			{
				// Signing still runs even when there are only checkboxes or text fields.
				// ProcessSignatures returns early if the Signatures list is null or empty.
				pdf = ProcessSignatures(pdf, fieldsData.Signatures, embeddingOptions.EmbedBiometrics, signatureServiceConfiguration, embeddingOptions.PreservePdfAConformity);
			}

			return pdf;
		}

		/// <summary>
		/// Embeds the provided images on their specified positions.
		/// </summary>
		/// <param name="pdf">PDF to embed the images into.</param>
		/// <param name="images">Images and their positions.</param>
		/// <returns>PDF document with embedded images.</returns>
		public static byte[] AddImages(byte[] pdf, IList<ImageData> images)
		{
			if (images.Count == 0)
			{
				LOGGER.Info("No images to embed in document.");
				return pdf;
			}

			LOGGER.Info($"Adding {images.Count} image(s) to document...");

			using (PdfReader reader = new PdfReader(pdf))
			using (MemoryStream newPdfStream = new MemoryStream())
			using (PdfStamper stamper = General.GetStamper(reader, newPdfStream, true, true))
			{
				foreach (var image in images)
				{
					Rectangle pageSize = reader.GetPageSizeWithRotation(image.PageNumber);
					var itextSharpImage = iTextSharp.text.Image.GetInstance(image.Image, image.Image.RawFormat);
					// ScaleToFit keeps the aspect ratio, so the image may come out smaller than
					// the box on one axis. It stays anchored at the bottom-left corner of the box.
					itextSharpImage.ScaleToFit(image.Geometry.Width, image.Geometry.Height);
					// ImageData Y is measured from the top of the page, while PDF coordinates
					// start at the bottom. Example: page height 842, Y 100 and height 50 give a
					// bottom edge of 842 - 150 = 692.
					itextSharpImage.SetAbsolutePosition(image.Geometry.X, pageSize.Height - (image.Geometry.Y + image.Geometry.Height));
					var content = stamper.GetOverContent(image.PageNumber);
					content.AddImage(itextSharpImage);
				}

				stamper.Close();
				LOGGER.Info("Finished adding images.");
				return newPdfStream.ToArray();
			}
		}

		/// <summary>
		/// The file is read completely into memory. A missing file throws from File.ReadAllBytes.
		/// </summary>
		public static X509Certificate2 CreateCertificateObject(string filePath, string password = "")
		{
			return CreateCertificateObject(File.ReadAllBytes(filePath), password);
		}

		public static X509Certificate2 CreateCertificateObject(byte[] rawData, string password = "")
		{
			if (rawData == null)
			{
				return null;
			}

			// MachineKeySet stores the private key in the machine store rather than the user
			// profile. Exportable lets the key be exported later. A null byte array gives null
			// instead of throwing.
			return new X509Certificate2(rawData, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
		}

		#region Private services group

		private static void EmbedSignatureImages(PdfStamper stamper, IList<Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields.Signature> signatures)
		{
			if (signatures == null || signatures.Count == 0)
			{
				LOGGER.Info("No signature images to embed.");
				return;
			}

			LOGGER.Info($"Processing {signatures.Count} signature image(s)...");

			AcroFields acroFields = stamper.AcroFields;
			foreach (Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields.Signature signature in signatures)
			{
				if (signature.Image == null)
				{
					LOGGER.Info($"  Not embedding an image of signature {signature.Guid} (\"{signature.Label}\") since no image exists.");
					continue;
				}

				string fieldName = Placeholder.ComputeUniqueIdentifier(signature.PlaceholderPosition, signature.PageNumber, signature.Label);

				if (!acroFields.Fields.ContainsKey(fieldName))
				{
					LOGGER.Warn($"Did not find an AcroField named \"{fieldName}\" in the processed PDF! Not embedding image of signature {signature.Guid} on page {signature.PageNumber}!");
				}
				else
				{
					LOGGER.Info($"  Embedding image for signature \"{signature.Identifier}\" (GUID {signature.Guid}) into AcroField \"{fieldName}\" on page {signature.PageNumber}.");

					using System.Drawing.Image img = ImageHelper.GetImageFromDataUrl(signature.Image);
					var itextImg = iTextSharp.text.Image.GetInstance(img, img.RawFormat);
					PushbuttonField button = acroFields.GetNewPushbuttonFromField(fieldName);
					float left = signature.Geometry.X;
					// The geometry is converted from top-left to PDF bottom-left coordinates using
					// the page size stored with the signature, not the size read from the
					// document.
					float bottom = signature.PageSize.Height - (signature.Geometry.Y + signature.Geometry.Height);
					float right = left + signature.Geometry.Width;
					float top = bottom + signature.Geometry.Height;
					var rect = new Rectangle(left, bottom, right, top, button.Rotation);
					LOGGER.Debug($"    Final size of AcroField \"{fieldName}\" on (relative) document page {signature.PageNumber} at position ({rect.Left}/{rect.Top}) is now ({rect.Width}/{rect.Height}).");
					button.Box = rect;
					button.Layout = PushbuttonField.LAYOUT_ICON_ONLY;
					button.Image = itextImg;
					// The button only gets its new box and icon after the field is replaced. The
					// read-only flag is set after that, on the replaced field.
					acroFields.ReplacePushbuttonField(fieldName, button.Field);

					// Set field as read-only after adding the signature image.
					acroFields.SetFieldProperty(fieldName, "setfflags", PdfFormField.FF_READ_ONLY, null);
				}
			}
		}

		#region Adding text outside of ACRO fields

		/// <summary>
		/// Adds a single simple unformatted text line to a PDF document at a specific position on a page.
		/// </summary>
		/// <param name="pdf">PDF document.</param>
		/// <param name="pageNumber">Page number (document relative) to add text at. Numbering starts at 1.</param>
		/// <param name="x">X position on specified page (document measures!).</param>
		/// <param name="y">Y position on specified page.</param>
		/// <param name="text">Text line to embed.</param>
		/// <param name="serifFont">If true uses a serif font, sans-serif otherwise.</param>
		/// <param name="fontSize">Font size to use for new text.</param>
		/// <returns>PDF document with new text embedded.</returns>
		public static byte[] AddText(byte[] pdf, int pageNumber, float x, float y, string text, bool serifFont = false, int fontSize = 14)
		{
			// The page height is passed as 0, so the other overload reads the real height from the
			// page. The width, height and other values are not used for text placement.
			var placeholders = new List<SimpleSignaturePlaceholder> { new SimpleSignaturePlaceholder(x, y, 0, 0, null, pageNumber, 0, false, false, 0, 0) };
			return AddText(pdf, placeholders, text, serifFont, fontSize);
		}

		/// <summary>
		/// Adds a single simple unformatted text line to a PDF document at specific positions.
		/// </summary>
		/// <param name="pdf">PDF document.</param>
		/// <param name="placeholders">Placeholders to place the text at.</param>
		/// <param name="text">Text line to embed.</param>
		/// <param name="serifFont">If true uses a serif font, sans-serif otherwise.</param>
		/// <param name="fontSize">Font size to use for new text.</param>
		/// <returns>PDF document with new text embedded.</returns>
		public static byte[] AddText(byte[] pdf, IList<SimpleSignaturePlaceholder> placeholders, string text, bool serifFont = false, float fontSize = 14)
		{
			if (placeholders == null || placeholders.Count == 0 || pdf == null || string.IsNullOrEmpty(text))
			{
				return pdf;
			}

			LOGGER.Info($"Adding text at specified placeholders: \"{text}\"...");

			using (PdfReader reader = new PdfReader(pdf))
			using (MemoryStream newPdfStream = new MemoryStream())
			using (PdfStamper stamper = General.GetStamper(reader, newPdfStream, true, true))
			{
				// Under PDF/A the font has to be embedded, so the base font depends on whether the
				// stamper is a PdfAStamper.
				var baseFont = FontHelper.CreateITextBaseFontInstance(serifFont, stamper is PdfAStamper);
				foreach (var placeholder in placeholders)
				{
					// Calculate y-Position from top instead of bottom for topographic consitency with other methods.
					float pageHeight = placeholder.PageHeight != 0 ? placeholder.PageHeight : reader.GetPageSizeWithRotation(placeholder.PageNumber).Height;
					LOGGER.Info($"  Adding it at (x/y) = ({placeholder.XPoints}/{placeholder.YPoints}) on page {placeholder.PageNumber}.");

					PdfContentByte cb = stamper.GetOverContent(placeholder.PageNumber);
					cb.BeginText();
					cb.SetFontAndSize(baseFont, fontSize);
					cb.SetTextMatrix(placeholder.XPoints, pageHeight - placeholder.YPoints);
					cb.ShowText(text);
					cb.EndText();
				}

				stamper.Close();
				return newPdfStream.ToArray();
			}
		}

		/// <summary>
		/// Adds a text which can extend multiple lines using an iText ColumnText/Phrase object. The text is always rendered right to the specified starting position.
		/// </summary>
		/// <param name="pdf">PDF document.</param>
		/// <param name="pageNumber">Page number (document relative) to add text at. Numbering starts at 1.</param>
		/// <param name="x">X position on specified page (document measures!). Denotes start of first line and every subsequent line which didn't land in a new document line.</param>
		/// <param name="y">Y position on specified page. Denotes start of first line, not start of every subsequent line.</param>
		/// <param name="text">Text line to embed. Can contain "\r\n" to denote line breaks.</param>
		/// <param name="serifFont">If true uses a serif font, sans-serif otherwise.</param>
		/// <param name="fontSize">Font size to use for new text.</param>
		/// <param name="bold">Bold font style?</param>
		/// <param name="italic">Italic font style?</param>
		/// <returns>PDF document with new text embedded.</returns>
		public static byte[] AddColumnText(byte[] pdf, int pageNumber, float x, float y, string text, bool serifFont = false, float fontSize = 12.0f, bool bold = false, bool italic = false, Color? color = null)
		{
			LOGGER.Info($"Adding text to document at (x/y) = ({x}/{y}) on page {pageNumber}: \"{text}\"...");

			using (PdfReader pdfReader = new PdfReader(pdf))
			using (MemoryStream newPdfStream = new MemoryStream())
			using (PdfStamper stamper = General.GetStamper(pdfReader, newPdfStream, true, true))
			{
				PdfContentByte contentByte = stamper.GetOverContent(pageNumber);
				Font font = FontHelper.CreateITextFontInstance(serifFont, fontSize, stamper is PdfAStamper, bold, italic, color);
				// x and y are used as raw PDF coordinates measured from the bottom of the page,
				// unlike AddText, which measures from the top.
				ColumnText.ShowTextAligned(contentByte, Element.ALIGN_LEFT, new Phrase(text, font), x, y, 0.0f);

				stamper.Close();
				return newPdfStream.ToArray();
			}
		}

		/// <summary>
		/// Adds a text which can extend multiple lines as a watermark using an iText ColumnText/Phrase object. The text is always rendered rotated and mid-centered to the specified starting position.
		/// </summary>
		/// <param name="pdf">PDF document.</param>
		/// <param name="pageNumber">Page number (document relative) to add text at. Numbering starts at 1. May be null, in which case the text is added to EVERY page!</param>
		/// <param name="x">X position on specified page (document measures!). Denotes start of first line and every subsequent line which didn't land in a new document line.</param>
		/// <param name="y">Y position on specified page. Denotes start of first line, not start of every subsequent line.</param>
		/// <param name="text">Text line to embed. Can contain "\r\n" to denote line breaks.</param>
		/// <param name="serifFont">If true uses a serif font, sans-serif otherwise.</param>
		/// <param name="fontSize">Font size to use for new text.</param>
		/// <param name="bold">Bold font style?</param>
		/// <param name="italic">Italic font style?</param>
		/// <param name="opacity">Font opacity.</param>
		/// <param name="rotation">Rotation in degrees.</param>
		/// <returns>PDF document with new text embedded.</returns>
		public static byte[] AddWatermarkText(byte[] pdf, int? pageNumber, float x, float y, string text, bool serifFont = false, float fontSize = 40.0f, bool bold = false, bool italic = false, float opacity = 0.5f, int rotation = 45, Color? color = null)
		{
			LOGGER.Info($"Adding text to document at (x/y) = ({x}/{y}) on page {pageNumber}: \"{text}\"...");

			using (PdfReader pdfReader = new PdfReader(pdf))
			using (MemoryStream newPdfStream = new MemoryStream())
			using (PdfStamper stamper = General.GetStamper(pdfReader, newPdfStream, true, true))
			{
				Font font = FontHelper.CreateITextFontInstance(serifFont, fontSize, stamper is PdfAStamper, bold, italic, color);
				if (pageNumber != null)
				{
					AddWatermarkText(stamper, pageNumber.Value, x, y, text, font, opacity, rotation);
				}
				else
				{
					// Add watermark text on all pages
					for (int i = 1; i <= General.GetNumberOfPages(pdf); ++i)
					{
						AddWatermarkText(stamper, i, x, y, text, font, opacity, rotation);
					}
				}

				stamper.Close();
				return newPdfStream.ToArray();
			}
		}

		private static void AddWatermarkText(PdfStamper stamper, int pageNumber, float x, float y, string text, Font font, float opacity, int rotation)
		{
			var phrase = new Phrase(text, font);
			// Under-content puts the watermark behind the existing page content.
			PdfContentByte cb = stamper.GetUnderContent(pageNumber);
			// The opacity is set inside SaveState and RestoreState, so it does not carry over to
			// other content drawn later on the page.
			cb.SaveState();
			PdfGState gState = new PdfGState { FillOpacity = opacity };
			cb.SetGState(gState);

			ColumnText.ShowTextAligned(cb, Element.ALIGN_CENTER, phrase, x, y, rotation);
			cb.RestoreState();
		}

		#endregion

		/// <summary>
		/// Fills the AcroFields of the provided PDF with the signature-related data (signature timestamp, signature placeholder, signature device type). Needed to show the information in PDF viewers.
		/// </summary>
		/// <param name="stamper">PDF to set fields of.</param>
		/// <param name="fields">List of signature-related fields holding the data to set.</param>
		private static void SetSignatureRelatedFieldValues(PdfStamper stamper, IList<SignatureRelatedField> fields)
		{
			if (fields == null || fields.Count == 0)
			{
				LOGGER.Debug("No signature-related fields to set.");
				return;
			}

			LOGGER.Debug($"Processing the {fields.Count} signature-related field(s)...");
			AcroFields acroFields = stamper.AcroFields;
			foreach (SignatureRelatedField field in fields)
			{
				if (!acroFields.Fields.ContainsKey(field.UniqueIdentifier))
				{
					LOGGER.Warn($"Did not find an AcroField named \"{field.UniqueIdentifier}\" in the processed PDF! Not embedding value of corresponding {field.Type} field on page {field.PageNumber}!");
				}
				else
				{
					LOGGER.Info($"  Setting value of Acrobat form field \"{field.UniqueIdentifier}\" to value \"{field.Value}\" of {field.Type} field for \"{field.SignatureFieldReference}\"...");
					acroFields.SetField(field.UniqueIdentifier, field.Value);

					// Set field as read-only after adding the text. Otherwise it would be turned invisible!
					acroFields.SetFieldProperty(field.UniqueIdentifier, "setfflags", PdfFormField.FF_READ_ONLY, null);
				}
			}

			LOGGER.Debug("Finished setting signature-related fields.");
		}

		/// <summary>
		/// Fills the AcroFields of the provided PDF with the checkbox data and checked state.
		/// </summary>
		/// <param name="stamper">PDF to set fields of.</param>
		/// <param name="checkboxes">List of checkboxes holding the data to set.</param>
		private static void SetCheckboxFieldValues(PdfStamper stamper, IList<Checkbox> checkboxes)
		{
			if (checkboxes == null || checkboxes.Count == 0)
			{
				LOGGER.Debug("No checkboxes to set.");
				return;
			}

			LOGGER.Debug($"Processing the {checkboxes.Count} checkbox(es)...");

			AcroFields acroFields = stamper.AcroFields;
			iTextSharp.text.Font crossFont = FontFactory.GetFont("Arial");
			crossFont.Color = new BaseColor(Color.Black);
			crossFont.SetStyle(iTextSharp.text.Font.BOLD);

			foreach (Checkbox checkbox in checkboxes)
			{
				if (!acroFields.Fields.ContainsKey(checkbox.Identifier))
				{
					LOGGER.Warn($"Did not find an AcroField named \"{checkbox.Identifier}\" in the processed PDF! Not embedding value of corresponding checkbox {checkbox.Guid} on page {checkbox.PageNumber}! Manually drawing a cross at the specified position if checkbox is checked.");
					if (checkbox.Checked)
					{
						LOGGER.Debug($"  Drawing cross over checkbox \"{checkbox.Identifier}\".");
						// If the form field is missing, a bold "X" is drawn instead. Its font size
						// is the box height minus 0.1, and the baseline is lifted by 15.5% of that
						// size. Example: a height of 12 gives a size of 11.9 and an offset of
						// about 1.84.
						float checkboxRectHeight = checkbox.Geometry.Height - 0.1f;
						crossFont.Size = checkboxRectHeight;
						Phrase phrase = new Phrase("X", crossFont);
						PdfContentByte cb = stamper.GetOverContent(checkbox.PageNumber);
						float offset = 0.155f * checkboxRectHeight;
						ColumnText ct = new ColumnText(cb);
						// Only the top edge uses page height minus Y. The lower edge, -Y + offset,
						// is not converted to PDF coordinates.
						ct.SetSimpleColumn(phrase, checkbox.Geometry.X, -checkbox.Geometry.Y + offset, checkbox.Geometry.X + checkbox.Geometry.Width, checkbox.PageSize.Height - checkbox.Geometry.Y + offset, checkboxRectHeight, Element.ALIGN_LEFT);
						ct.Go();
					}
				}
				else
				{
					LOGGER.Info($"  Setting checkbox \"{checkbox.Identifier}\" (GUID {checkbox.Guid}) on page {checkbox.PageNumber} {(checkbox.Checked ? string.Empty : "un")}checked.");
					// "Yes" and "No" are passed as the appearance state names. A checkbox whose
					// "on" state has another name will not show as checked.
					acroFields.SetField(checkbox.Identifier, checkbox.Checked ? "Yes" : "No");

					// Set checkbox as read-only after setting the state. Otherwise it would be shown as disabled but editable!
					acroFields.SetFieldProperty(checkbox.Identifier, "setfflags", PdfFormField.FF_READ_ONLY, null);
				}
			}

			LOGGER.Debug("Finished setting checkboxes.");
		}

		/// <summary>
		/// Fills the AcroFields of the provided PDF with the text data.
		/// </summary>
		/// <param name="stamper">PDF to set fields of.</param>
		/// <param name="textFields">List of text fields holding the data to set.</param>
		private static void SetTextFieldValues(PdfStamper stamper, IList<Models.Embedding.DataFields.TextField> textFields)
		{
			if (textFields == null || textFields.Count == 0)
			{
				LOGGER.Debug("No text fields to process.");
				return;
			}

			LOGGER.Debug($"Processing the {textFields.Count} text field(s)...");

			AcroFields acroFields = stamper.AcroFields;
			foreach (var textField in textFields)
			{
				if (!acroFields.Fields.ContainsKey(textField.UniqueIdentifier))
				{
					LOGGER.Warn($"Did not find an AcroField named \"{textField.UniqueIdentifier}\" in the processed PDF! Not embedding value of corresponding text field {textField.Guid} on page {textField.PageNumber}!");
				}
				else
				{
					LOGGER.Info($"  Setting value of AcroField \"{textField.UniqueIdentifier}\" for text field {textField.Guid} on page {textField.PageNumber} to \"{textField.Value}\".");
					acroFields.SetField(textField.UniqueIdentifier, textField.Value);

					// Set text field as read-only after setting the text. Otherwise it would be turned invisible!
					acroFields.SetFieldProperty(textField.UniqueIdentifier, "setfflags", PdfFormField.FF_READ_ONLY, null);
				}
			}

			LOGGER.Debug($"Finished setting texts of text fields.");
		}

		/// <summary>
		/// Fills the AcroFields of the provided PDF with the comments and comment positions.
		/// </summary>
		/// <param name="stamper">PDF to set fields of.</param>
		/// <param name="comments">List of comments which need to be added.</param>
		private static void AddComments(PdfStamper stamper, IList<Comment> comments)
		{
			if (comments == null || comments.Count == 0)
			{
				LOGGER.Debug($"No comments to embed.");
				return;
			}

			LOGGER.Debug($"Embedding the {comments.Count} comment(s)...");

			foreach (Comment comment in comments)
			{
				LOGGER.Info($"  Embedding comment on page {comment.PageNumber} at x/y = {comment.Geometry.X}/{comment.Geometry.Y}: Title: \"{comment.Title}\", text: \"{comment.Text}\"");
				float top = comment.PageSize.Height - comment.Geometry.Y;
				// The annotation rectangle has zero size at the top-left point of the comment. The
				// visible size comes only from the appearance created below with the comment's
				// width and height.
				var commentRect = new Rectangle(comment.Geometry.X, top, comment.Geometry.X, top);

				LOGGER.Debug($"  Calculated iText rectangle for comment: left/top = {commentRect.Left}/{commentRect.Top}, width/height = {commentRect.Width}/{commentRect.Height}");

				PdfAnnotation annotation = PdfAnnotation.CreateText(stamper.Writer, commentRect, comment.Title, comment.Text, false, "Comment");

				var now = new PdfDate();
				annotation.Put(PdfName.CREATIONDATE, now);
				annotation.Put(PdfName.M, now);
				// Each comment gets a new random unique name, so embedding the same comment twice
				// gives two distinct annotations.
				annotation.Put(PdfName.NM, new PdfString(Guid.NewGuid().ToString()));
				annotation.Put(PdfName.RC, new PdfString("<?xml version=\"1.0\"?><body xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\" xfa:APIVersion=\"Acrobat:9.5.5\" xfa:spec=\"2.0.2\"  style=\"font-size:12.0pt;text-align:left;color:#FF0000;font-weight:normal;font-style:normal;font-family:Helvetica,sans-serif;font-stretch:normal\"><p dir=\"ltr\"><span style=\"font-family:Helvetica\">Comment</span></p></body>"));
				PdfAppearance pdfAppearance = stamper.GetOverContent(comment.PageNumber).CreateAppearance(comment.Geometry.Width, comment.Geometry.Height);
				annotation.SetAppearance(PdfName.N, pdfAppearance);
				// Print, NoZoom and NoRotate keep the comment icon printed and at a fixed size and
				// orientation when the page is zoomed or rotated.
				annotation.Flags = PdfAnnotation.FLAGS_PRINT + PdfAnnotation.FLAGS_NOZOOM + PdfAnnotation.FLAGS_NOROTATE;

				// Comments must be added to a page as annotation. Even though they are set per page, they are not part of AcroField dictionary.
				stamper.AddAnnotation(annotation, comment.PageNumber);
			}

			LOGGER.Debug($"Finished embedding comments.");
		}

		#region Extracting values from embedded information


		/// <summary>
		/// Extracts all embedded comments of the provided PDF document. Does not extract the actual text signature itself.
		/// </summary>
		/// <param name="pdf">The PDF document.</param>
		/// <returns></returns>
		public static IList<Comment> ExtractAllComments(byte[] pdf)
		{
			LOGGER.Info($"Getting all embedded comments of the provided PDF document...");

			IList<Comment> comments = new List<Comment>();

			using (PdfReader pdfReader = new PdfReader(pdf))
			{
				for (int currentPage = 1; currentPage <= pdfReader.NumberOfPages; ++currentPage)
				{
					LOGGER.Debug($"  Processing page {currentPage} of {pdfReader.NumberOfPages}...");

					Rectangle pageSize = pdfReader.GetPageSize(currentPage);
					PdfArray annotations = pdfReader.GetPageN(currentPage).GetAsArray(PdfName.ANNOTS);
					if (annotations == null || annotations.Length == 0)
					{
						LOGGER.Debug($"    Page {currentPage} doesn't contain any comments.");
						continue;
					}

					for (int i = 0; i < annotations.Size; ++i)
					{
						LOGGER.Debug($"    Processing annotation #{i + 1} of {annotations.Size}...");
						try
						{
							PdfDictionary annotation = annotations.GetAsDict(i);

							PdfName annotationName = annotation.GetAsName(PdfName.NAME);
							// Only annotations whose Name is "Comment", ignoring case, are
							// extracted. This is the name AddComments gives them, so other text
							// annotations are skipped.
							if (annotationName == null || annotationName.ToString().ToLower() != "/comment")
							{
								LOGGER.Debug($"    Annotation #{i + 1} is no comment (annotation name \"{annotationName}\"). Ignoring it.");
								continue;
							}

							PdfDictionary apDicContainer = annotation.GetAsDict(PdfName.AP);
							if (apDicContainer == null || !apDicContainer.IsDictionary() || apDicContainer.Keys.Count == 0)
							{
								LOGGER.Debug($"    Annotation #{i + 1} has no appearances dictionary. Ignoring it.");
								continue;
							}

							// The width and height are taken from the BBox of the first appearance
							// entry. The position comes from the lower-left corner of Rect,
							// flipped to be measured from the top of the page.
							var appDict = apDicContainer.GetAsStream(apDicContainer.Keys.First());
							PdfArray bboxArray = appDict.GetAsArray(PdfName.BBOX);
							float commentWidth = float.Parse(bboxArray[2].ToString(), CultureInfo.InvariantCulture);
							float commentHeight = float.Parse(bboxArray[3].ToString(), CultureInfo.InvariantCulture);

							PdfArray rect = annotation.GetAsArray(PdfName.RECT);
							float x = float.Parse(rect[0].ToString(), CultureInfo.InvariantCulture);   // llx
							float y = float.Parse(rect[1].ToString(), CultureInfo.InvariantCulture);    // lly
							// This uses the unrotated page size, while AddImages uses the rotated
							// size, so on rotated pages the two can differ.
							float correctedY = pageSize.Height - y;

							Comment comment = new Comment
							{
								Title = annotation.GetAsString(PdfName.T)?.ToString() ?? "",
								Text = annotation.GetAsString(PdfName.CONTENTS)?.ToString() ?? "",
								PageNumber = currentPage,
								PageSize = new SizeF(pageSize.Width, pageSize.Height),
								Geometry = new RectangleF(x, correctedY, commentWidth, commentHeight)
							};

							comments.Add(comment);
							LOGGER.Debug($"      Comment \"{comment.Text}\" at x/y = {x}/{y} on page {currentPage} successfully extracted.");
						}
						catch (Exception ex)
						{
							LOGGER.Error($"Could not extract comment from annotation #{i + 1} of document page {currentPage}. Skipping over it. Exception was:", ex);
						}
					}
				}
			}

			LOGGER.Info($"Finished extracting comments from the PDF. Returning the {comments.Count} comment(s) found.");

			return comments;
		}
		#endregion
		#endregion

		#region Filling PDF form

		public static byte[] FillPdfForm(byte[] pdf, byte[] encryptionCertBinary, byte[] signingCertBinary, string signingCertPassword, IList<FormData> formData, bool flattenPdf)
		{
			LOGGER.Info("Filling the PDF form...");

			// Plain fields are filled first and signature fields after them, so the signatures
			// cover the filled values. Flattening runs last on the signed output.
			IList<PlainField> plainFields = formData.OfType<PlainField>().ToList();
			if (plainFields.Count > 0)
			{
				pdf = FillPlainFields(pdf, plainFields);
			}

			IList<SignatureField> signatureFields = formData.OfType<SignatureField>().ToList();
			if (signatureFields.Count > 0)
			{
				InternalSignatureServiceConfiguration signatureServiceConfiguration = new InternalSignatureServiceConfiguration
				{
					EncryptionCertificate = CreateCertificateObject(encryptionCertBinary),
					SigningCertificate = CreateCertificateObject(signingCertBinary, signingCertPassword),
					AddLtvData = false
				};
				pdf = ProcessSignatureFields(pdf, signatureFields, true, signatureServiceConfiguration, preservePdfAConformity: true);
			}

			LOGGER.Info("Finished filling PDF form.");

			if (flattenPdf)
			{
				return Torbenix.RenmeVia.Utils.Pdf.General.FlattenPdf(pdf, true);
			}
			else
			{
				return pdf;
			}
		}

		private static byte[] ProcessSignatureFields(byte[] pdf, IList<SignatureField> signatureFields, bool embedBiometrics, SignatureServiceConfiguration signatureServiceConfiguration, bool preservePdfAConformity)
		{
			LOGGER.Debug($"Creating the {signatureFields.Count} signature field(s)...");
			// The hash is computed once, from the document before any field is placed. Every
			// signature field in this call embeds the same hash, even though pdf is rewritten
			// after each one.
			byte[] documentHash = Torbenix.RenmeVia.Utils.Pdf.General.GetDocumentContentHash(pdf, preservePdfAConformity);
			LOGGER.Debug($"  Document hash calculated.");

			// This check runs after the hashing, so a missing configuration still costs one full
			// hash of the document before the method throws.
			if (signatureServiceConfiguration == null)
			{
				throw new Exception("No signature service configuration provided!");
			}

			foreach (SignatureField signatureField in signatureFields)
			{
				LOGGER.Info($"  Processing signature field labelled \"{signatureField.Label}\" on page {signatureField.PageNumber}...");

				Biometrics biometrics = null;
				if (embedBiometrics == true)
				{
					if ((signatureField.EmbeddedStrokes?.Count ?? 0) > 0)
					{
						LOGGER.Debug($"    Preparing its biometrics for embedding ({signatureField.EmbeddedStrokes.Count} stroke(s))...");
						biometrics = GetEncryptedBiometrics(signatureField, documentHash, signatureServiceConfiguration.EncryptionCertificate);
					}
					else
					{
						LOGGER.Info("    Signature field contains no biometric strokes.");
					}
				}
				else
				{
					LOGGER.Info("    Embedding biometrics is not requested.");
				}

				LOGGER.Debug($"  Placing signature field in document and applying {signatureServiceConfiguration.ServiceName} signature as requested...");
				// The type of the configuration decides the signing service, so the order of these
				// checks only matters if one configuration type derives from another. Any other
				// type throws, and the fields placed before it are lost.
				if (signatureServiceConfiguration is Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified.Configuration atrustSealQualifiedConfig)
				{
					pdf = Signing.PlaceSignatureUsingATrustSealQualified(pdf, signatureField, biometrics, atrustSealQualifiedConfig, preservePdfAConformity);
				}
				else if (signatureServiceConfiguration is Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static.Configuration swisscomAisConfig)
				{
					pdf = Signing.PlaceSignatureUsingSwisscomAisStatic(pdf, signatureField, biometrics, swisscomAisConfig, preservePdfAConformity);
				}
				else if (signatureServiceConfiguration is Torbenix.RenmeVia.Utils.Pdf.Models.Signing.InternalSignatureServiceConfiguration internalServiceConfig)
				{
					pdf = Signing.PlaceSignature(pdf, internalServiceConfig.SigningCertificate, signatureField, biometrics, internalServiceConfig.AddLtvData, preservePdfAConformity);
				}
				else
				{
					throw new Exception($"Unsupported signature service configuration of type \"{signatureServiceConfiguration.GetType()}\" provided (service name \"{signatureServiceConfiguration.ServiceName}\")!");
				}

				LOGGER.Debug($"    Finished processing signature field \"{signatureField.Label}\" on page {signatureField.PageNumber}.");
			}

			LOGGER.Debug("Finished processing the signature fields.");

			return pdf;
		}

		public static byte[] FillPlainFields(byte[] pdf, IList<PlainField> plainFields)
		{
			var formInputFields = new Dictionary<string, string>();
			foreach (var plainField in plainFields)
			{
				// When a label appears more than once, the first value wins and later ones are
				// only logged.
				if (formInputFields.ContainsKey(plainField.Label))
				{
					LOGGER.Info($"Not embedding field \"{plainField.Label}\" another time. Using already filled value \"{formInputFields[plainField.Label]}\".");
				}
				else
				{
					formInputFields.Add(plainField.Label, plainField.Value);
				}
			}

			return General.FillAcroFields(pdf, formInputFields, false, false);
		}

		#endregion // Filling PDF form

		#region Generally useful methods

		public static string GenerateUniqueAcroFieldName(string proposedAcroFieldName, string signatureGuid, string signatureIdentifier, string signatureLabel)
		{
			string uniqueName;
			if (string.IsNullOrEmpty(proposedAcroFieldName))
			{
				// Try to fit GUID into signature field name if no name is explicitly specified
				if (!Guid.TryParse(signatureGuid, out Guid sigGuid) || sigGuid.Equals(Guid.Empty))
				{
					sigGuid = Guid.NewGuid();
				}

				string sigIdentifier = string.IsNullOrEmpty(signatureIdentifier) ? string.Empty : signatureIdentifier + ", ";
				string sigLabel = string.IsNullOrEmpty(signatureLabel) ? string.Empty : signatureLabel + " ";
				uniqueName = string.Format("{0}({1}{2})", sigLabel, sigIdentifier, sigGuid);
			}
			else
			{
				// Use explicit proposed name, don't fiddle around and just append GUID for being unique.
				// If that name doesn't exist, no harm is done. A new signature field will be created.
				uniqueName = proposedAcroFieldName + " (" + signatureGuid + ")";
			}

			// Any "." in the name would be interpreted as hierarchy delimitier. Replace it.
			uniqueName = uniqueName.Replace(".", "_");
			return uniqueName;
		}

		#endregion // Generally useful methods

		#region Private services

		private static byte[] ProcessSignatures(byte[] pdf, IList<Models.Embedding.DataFields.Signature> signatures, bool embedBiometrics, SignatureServiceConfiguration signatureServiceConfiguration, bool preservePdfAConformity)
		{
			LOGGER.Debug($"Looking for signatures to embed...");

			// First, some basic validation:
			if (pdf == null)
			{
				throw new ArgumentNullException(nameof(pdf));
			}

			if (signatures == null || signatures.Count == 0)
			{
				LOGGER.Info($"No signature fields to process. Keeping document unchanged{(signatureServiceConfiguration == null ? ", no electronic signature is requested anyway" : $" and NOT applying the requested {signatureServiceConfiguration.ServiceName} signature")}.");
				return pdf;
			}

			// First, prepare a signature field objects for each signature in the input data.
			// Do it before processing PDF input itself. So any exception caused by  problems in the uploaded data are visible as such to the user.
			LOGGER.Debug($"Processing the {signatures.Count} signature(s)...");
			var signatureFields = new List<SignatureField>();
			foreach (var signature in signatures)
			{
				LOGGER.Debug($"  Preparing captured data of signature labelled \"{signature.Label}\" (GUID: {signature.Guid})...");

				#region do some initial data validation

				// Strokeless devices need an image and have no strokes. Any other signature
				// without an image or strokes is skipped instead of rejected.
				if (IsStrokelessSignature(signature))
				{
					if (signature.Image == null)
					{
						throw new Exception($"Strokeless signature device type \"{signature.SignatureDevice}\" requires a signature image! Signature labelled \"{signature.Label}\" (GUID: {signature.Guid}) has none.");
					}
				}
				else if (signature.Image == null || signature.Strokes == null || signature.Strokes.Count == 0)
				{
					LOGGER.Debug($"    Skipping signature since it contains no image or no strokes! Maybe an optional signature.");
					continue;
				}

				#endregion // Input data validation

				signatureFields.Add(MapSignatureToSignatureField(signature));
				LOGGER.Debug($"    Signature field data prepared.");
			}

			// Now, process actual signature field PDF objects.
			if (signatureFields.Count > 0)
			{
				pdf = ProcessSignatureFields(pdf, signatureFields, embedBiometrics, signatureServiceConfiguration, preservePdfAConformity);
			}
			else
			{
				LOGGER.Debug($"No signature fields actually to embed. Keeping document unchanged{(signatureServiceConfiguration == null ? ", no electronic signature is requested anyway" : $" and NOT applying the requested {signatureServiceConfiguration.ServiceName} signature")}.");
			}

			return pdf;
		}

		private static bool IsStrokelessSignature(Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields.Signature signature)
		{
			// The device names are compared exactly, with case sensitivity.
			return signature.SignatureDevice == "Silent" || signature.SignatureDevice == "SignatureText" || signature.SignatureDevice == "SignatureImage" || signature.SignatureDevice == "SignatureTextAndImage" || signature.SignatureDevice == "TAN";
		}

		private static Models.Embedding.FormFields.SignatureField MapSignatureToSignatureField(Models.Embedding.DataFields.Signature signature)
		{
			SignatureField signatureField = new SignatureField(signature);

			if (signatureField.BlobImage == null)
			{
				LOGGER.Debug($"    Image of signature \"{signature.Label}\" is null. Skipping validation.");
			}
			else
			{
				LOGGER.Debug($"    Signature image has a width of {signatureField.BlobImage.Width} and a height of {signatureField.BlobImage.Height} pixels. Validating its content...");

				// Need to define object before referencing it as out parameter...
				uint signatureComplexityFactor;
				// The image needs a complexity factor of at least 100, as computed by ImageHelper.
				// A lower value rejects the whole request.
				if (!ImageHelper.ValidateBitmapContent((Bitmap)signatureField.BlobImage, 100u, out signatureComplexityFactor))
				{
					throw new Exception($"Signature image validation failed for signature \"{signature.Label}\" on page {signature.PageNumber}! Signature image does not contain enough color changes to be a plausible signature ({signatureComplexityFactor} instead of {100u} required). Signature image string was {signature.Image}.");
				}

				LOGGER.Debug($"    Signature image validation successful.");
			}

			// The stroke coordinates are scaled here against the field's maximum X and Y, which
			// the biometrics later read through EmbeddedStrokes.
			signatureField.CalculateStrokeCoordinatesForEmbedding(signature.SignatureFieldMaxX, signature.SignatureFieldMaxY);
			return signatureField;
		}

		private static Biometrics GetEncryptedBiometrics(Models.Embedding.FormFields.SignatureField signature, byte[] documentHash, X509Certificate2 encryptionCertificate)
		{
			LOGGER.Debug($"    Creating ink object...");
			var sigCaptInkObj = ConvertSignatureDataToInkObject(signature.EmbeddedStrokes);
			byte[] sigCaptInkBytes = sigCaptInkObj.Save(PersistenceFormat.InkSerializedFormat);
			LOGGER.Debug($"    Building biometrics string...");
			// The plaintext is "<base64 document hash>;<base64 ISF ink bytes>". This ties the
			// biometrics to this exact document content, since the hash is computed before any
			// signature is placed.
			string plainBioString = Convert.ToBase64String(documentHash) + ";" + Convert.ToBase64String(sigCaptInkBytes);
			LOGGER.Debug($"    Creating session key...");
			// A random 64-character password is made for each signature field. It encrypts the
			// biometric data symmetrically, and only its RSA-encrypted form is stored, so the data
			// can only be decrypted with the private key of the encryption certificate.
			string sessionKey = Cryptography.GenerateRandomPassword(64, "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789!@$?%*+^&_-");
			byte[] sessionKeyBytes = Encoding.UTF8.GetBytes(sessionKey);
			LOGGER.Debug($"    Encrypting session key...");
			string encryptedSessionKey = Convert.ToBase64String(Cryptography.EncryptPublic(sessionKeyBytes, encryptionCertificate));
			LOGGER.Debug($"    Encrypting biometrics string...");
			string encryptedBioData = Cryptography.EncryptRijndael(plainBioString, sessionKey, null);
			string biometricsDevice = "Unknown";
			if (!string.IsNullOrEmpty(signature.SignatureDevice))
			{
				biometricsDevice = signature.SignatureDevice;
			}

			LOGGER.Debug($"  Finished. Signature device set as \"{biometricsDevice}\".");
			return new Biometrics(biometricsDevice, encryptedBioData, encryptedSessionKey, signature.PlaceholderPosition);
		}

		private static Microsoft.Ink.Ink ConvertSignatureDataToInkObject(IList<SignatureStroke> strokes)
		{
			Microsoft.Ink.Ink shrinkedInkStrokes = new Microsoft.Ink.Ink();
			Microsoft.Ink.Ink retVal = new Microsoft.Ink.Ink();
			ArrayList timeArray = new ArrayList();
			ArrayList pressureArray = new ArrayList();
			try
			{
				//Get information about Strokes of Ink object
				for (int i = 0; i < strokes.Count; i++)
				{
					Point[] newPoints = new Point[strokes[i].Points.Count];
					for (int j = 0; j < strokes[i].Points.Count; j++)
					{
						float x = strokes[i].Points[j].X;
						float y = strokes[i].Points[j].Y;
						double p = strokes[i].Points[j].Z;
						double t = strokes[i].Points[j].T;
						// Ink coordinates are integers in HIMETRIC units, so the stroke points are
						// converted from PDF points before the Point is built.
						newPoints[j] = new Point(Torbenix.RenmeVia.Utils.General.UnitsConverter.PointsToHimetrics(x), Torbenix.RenmeVia.Utils.General.UnitsConverter.PointsToHimetrics(y));
						timeArray.Add(t);
						pressureArray.Add(p);
					}

					shrinkedInkStrokes.CreateStroke(newPoints);
					// The time and pressure lists are cleared after every stroke, so the index
					// here runs over the points of the current stroke only. This index has to
					// match the stroke index i used on strokes[i].
					for (int dataPointPressureCounter = 0; dataPointPressureCounter < strokes[i].Points.Count; dataPointPressureCounter++)
					{
						shrinkedInkStrokes.Strokes[i].ExtendedProperties.Add(Guid.NewGuid(), timeArray[dataPointPressureCounter]);
						// Each point gets two extended properties, time first and pressure second,
						// and each uses a fresh GUID as key. The per-point pairs can therefore
						// only be told apart by the order they were added in.
						shrinkedInkStrokes.Strokes[i].ExtendedProperties.Add(Guid.NewGuid(), pressureArray[dataPointPressureCounter]);
					}

					timeArray.Clear();
					pressureArray.Clear();
				}
			}
			catch
			{
				LOGGER.Error("Creating ink stroke failed!");
				throw;
			}

			DrawingAttributes sigDrawingAttributes = new DrawingAttributes(Color.Black)
			{
				Width = 45,
				FitToCurve = true,
				IgnorePressure = false,
				AntiAliased = true,
				PenTip = PenTip.Ball,
				Color = Color.Black
			};

			shrinkedInkStrokes.Strokes.ModifyDrawingAttributes(sigDrawingAttributes);
			System.Drawing.Rectangle inkBoundingBox = shrinkedInkStrokes.Strokes.GetBoundingBox();
			// The strokes are copied into a fresh Ink object at their own bounding box, so their
			// position and size stay the same. Only the copy, with the drawing attributes already
			// applied, is returned.
			retVal.AddStrokesAtRectangle(shrinkedInkStrokes.Strokes, inkBoundingBox);
			return retVal;
		}

		#endregion
	}
}
