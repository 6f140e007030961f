/*
 * Groups the fields to embed into one document in five typed lists and can cut them down to a page
 * range. Filter keeps the fields whose page lies inside the range. It renumbers them so the first
 * kept page becomes page 1, matching a document made from just those pages.
 */
using System.Collections.Generic;
using System.Linq;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding
{
    public class FieldsData
    {
        /// <summary>
        /// Each list starts empty rather than null, so Filter and callers can enumerate it without
        /// a check.
        /// </summary>
        public List<Signature> Signatures { get; set; } = new List<Signature>();

        public List<Comment> Comments { get; set; } = new List<Comment>();

        public List<Checkbox> Checkboxes { get; set; } = new List<Checkbox>();

        public List<SignatureRelatedField> SignatureRelatedFields { get; set; } = new List<SignatureRelatedField>();

        public List<TextField> TextFields { get; set; } = new List<TextField>();

        /// <summary>
        /// Both bounds are inclusive, and if firstPageNumber is greater than lastPageNumber every
        /// list comes back empty. The lists are new, but the field objects in them are the same
        /// instances held by this object. The renumbering below therefore also changes their
        /// PageNumber as seen through this object's lists.
        /// </summary>
        public FieldsData Filter(int firstPageNumber, int lastPageNumber)
        {
            var filteredObject = new FieldsData
            {
                Signatures = Signatures.Where(s => s.PageNumber >= firstPageNumber && s.PageNumber <= lastPageNumber).ToList(),
                Comments = Comments.Where(s => s.PageNumber >= firstPageNumber && s.PageNumber <= lastPageNumber).ToList(),
                Checkboxes = Checkboxes.Where(s => s.PageNumber >= firstPageNumber && s.PageNumber <= lastPageNumber).ToList(),
                SignatureRelatedFields = SignatureRelatedFields.Where(s => s.PageNumber >= firstPageNumber && s.PageNumber <= lastPageNumber).ToList(),
                TextFields = TextFields.Where(s => s.PageNumber >= firstPageNumber && s.PageNumber <= lastPageNumber).ToList(),
            };

            // adjust page indices to new document
            foreach (var placeholderSignature in filteredObject.Signatures)
            {
                // Example: with range 3 to 5, a field on page 4 becomes 4 - 3 + 1 = 2; the same
                // formula is applied to each list below.
                placeholderSignature.PageNumber = placeholderSignature.PageNumber - firstPageNumber + 1;
            }

            foreach (var placeholderComment in filteredObject.Comments)
            {
                placeholderComment.PageNumber = placeholderComment.PageNumber - firstPageNumber + 1;
            }

            foreach (var placeholderCheckbox in filteredObject.Checkboxes)
            {
                placeholderCheckbox.PageNumber = placeholderCheckbox.PageNumber - firstPageNumber + 1;
            }

            foreach (var placeholderTextField in filteredObject.TextFields)
            {
                placeholderTextField.PageNumber = placeholderTextField.PageNumber - firstPageNumber + 1;
            }

            foreach (var placeholderSignatureRelatedField in filteredObject.SignatureRelatedFields)
            {
                placeholderSignatureRelatedField.PageNumber = placeholderSignatureRelatedField.PageNumber - firstPageNumber + 1;
            }

            // return the filtered data object
            return filteredObject;
        }
    }
}
