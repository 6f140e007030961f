/*
 * Models the JSON request for an identification step. RequestData wraps an AssertionData, which
 * holds the person's identity, address and optional inputs, plus a configuration object with a
 * profile id and two flags. AssertionData.AddFile reads or takes a file's bytes, settles its name,
 * records a hash in Hashes, and keeps the bytes with their content type in FilesData. FilesData is
 * left out of the JSON, so the serialized request carries only the hashes. RelatedDocuments
 * collects files by the same naming rule but records no hashes. DateFormatConverter sets the exact
 * date text written for the assertion, birth and ID card dates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Torbenix.RenmeVia.Utils.Pdf.Helpers;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.PrimeSign
{
    /// <summary>
    /// Top-level body: Assertion carries the identified person and the file hashes, and
    /// PrimeRenmeViaConfiguration carries SignatureProfileId and the two nullable allow flags.
    /// </summary>
    public class RequestData
    {
        public string RegistrationAuthority { get; set; }
        public string IdentificationAction { get; set; }
        public AssertionData Assertion { get; set; }
        public PrimeRenmeViaConfiguration PrimeRenmeViaConfiguration { get; set; }
    }

    public class AssertionData
    {
        /// <summary>
        /// Keyed by the same file names as FilesData, because AddFile fills both. There is no
        /// setter, so the dictionary instance is fixed, but callers can still change its contents.
        /// </summary>
        [JsonProperty(PropertyName = "SHA-256 Hashes")]
        public Dictionary<string, string> Hashes { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The outer key is the file name and the inner dictionary holds a single
        /// content-type-to-bytes entry. JsonIgnore keeps the raw bytes out of the serialized
        /// assertion.
        /// </summary>
        [JsonIgnore] public Dictionary<string, Dictionary<string, byte[]>> FilesData { get; private set; } = new Dictionary<string, Dictionary<string, byte[]>>();

        /// <summary>
        /// The T and Z are escaped literals, so the value is written as it stands, with no
        /// conversion to UTC. The trailing Z matches only UTC values, such as the DateTime.UtcNow
        /// that CreateTestData sets.
        /// </summary>
        [JsonConverter(typeof(DateFormatConverter), "yyyy-MM-dd\\THH:mm:ss\\Z")]
        public DateTime Identified { get; set; }
        public AddressData Address { get; set; }
        public IdentificationData IdentData { get; set; }

        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RelatedDocumentsReferenceId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public AdditionalInput AdditionalInput { get; set; }

        /// <summary>
        /// Only the last path segment becomes the key, so the same file name taken from two
        /// different folders collides. A read error from File.ReadAllBytes propagates before
        /// anything is added.
        /// </summary>
        public void AddFile(string filePath, string contentType)
        {
            var fileName = Path.GetFileName(filePath);
            var fileContent = File.ReadAllBytes(filePath);
            AddFile(fileContent, fileName, contentType);
        }

        /// <summary>
        /// When the name has no extension, one is taken from the content type: "contract" with
        /// "application/pdf" becomes "contract.pdf". With "text" (no slash) or "text/" the name
        /// stays as given. A null contentType throws only when the extension is missing.
        /// </summary>
        public void AddFile(byte[] fileContent, string fileName, string contentType)
        {
            if (Path.GetExtension(fileName) == string.Empty)
            {
                // If we didn't specify a file extension include one based on the content type
                var contentInfo = contentType.Split('/');
                if (contentInfo.Length > 1 && contentInfo[1].Length > 0)
                {
                    fileName = $"{fileName}.{contentInfo[1]}";
                }
            }

            // The hash is added first, so a duplicate name makes Dictionary.Add throw there and
            // FilesData is left untouched. This keeps the keys of both dictionaries in step.
            AddFileHash(fileName, fileContent);
            FilesData.Add(fileName, new Dictionary<string, byte[]>() {{contentType, fileContent}});
        }

        private void AddFileHash(string fileName, byte[] fileContent)
        {
            // The string that HashingHelper returns for the raw bytes is stored unchanged under
            // the file name.
            var hash = HashingHelper.ComputeSha256Hash(fileContent);
            Hashes.Add(fileName, hash);
        }

        /// <summary>
        /// Builds fixed sample data, with only the mobile number supplied by the caller. The ID
        /// card dates are relative to the local clock (issued five years ago, valid for five more),
        /// while Identified uses UTC.
        /// </summary>
        public static AssertionData CreateTestData(string mobilePhoneNumber)
        {
            var addressData = new AddressData()
            {
                Email = "hello@sample-company.example"
            };
            var idCard = new IDCardData()
            {
                CardNo = "1234567890",
                PlaceOfIssue = "Musterstadt",
                ValidUntil = DateTime.Now.AddYears(5),
                Type = IDCardType.IdentityCard,
                IssuingCountry = "AT",
                DateOfIssue = DateTime.Now.AddYears(-5)
            };
            var identData = new IdentificationData()
            {
                Firstname = "Max",
                Surname = "Mustermann",
                Birthdate = new DateTime(2000, 12, 24),
                Birthplace = "Musterstadt",
                Nationality = "AT",
                Mobile = mobilePhoneNumber,
                IDCard = idCard
            };
            var assertionData = new AssertionData()
            {
                Address = addressData,
                IdentData = identData,
                Identified = DateTime.UtcNow
            };

            return assertionData;
        }
    }

    public class AddressData
    {
        public string Email { get; set; }
    }

    public class IDCardData
    {
        public string CardNo { get; set; }
        public string PlaceOfIssue { get; set; }
        public string IssuingCountry { get; set; }

        /// <summary>
        /// Date only, so the time of day is dropped from the JSON.
        /// </summary>
        [JsonConverter (typeof(DateFormatConverter), "yyyy-MM-dd")]
        public DateTime DateOfIssue { get; set; }

        /// <summary>
        /// Left out when null; when set, it uses the same date-only format.
        /// </summary>
        [JsonConverter(typeof(DateFormatConverter), "yyyy-MM-dd")]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? ValidUntil { get; set; }
        public IDCardType Type { get; set; }
    }

    public class EIDData
    {
        public string Type { get; set; }
        public string LoA { get; set; }
        public string PersonIdentifier { get; set; }
    }

    public class IdentificationData
    {
        public string Firstname { get; set; }
        public string Surname { get; set; }

        [JsonConverter(typeof(DateFormatConverter), "yyyy-MM-dd")]
        public DateTime Birthdate { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Birthplace { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Nationality { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IDCardData IDCard { get; set; }

        /// <summary>
        /// Written under the JSON name "eID" and left out when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "eID")]
        public EIDData EID { get; set; }

        public string Mobile { get; set; }
    }

    /// <summary>
    /// Every field is optional and left out of the JSON when null, so an instance with no values
    /// serializes as an empty object.
    /// </summary>
    public class AdditionalInput
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string OnBehalfOf { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CallCenterID { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MethodOfIdentification { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TransactionID { get; set; }
    }

    /// <summary>
    /// Json.NET passes the attribute's extra argument to this constructor. IsoDateTimeConverter
    /// then uses DateTimeFormat both for writing and for reading.
    /// </summary>
    public class DateFormatConverter : IsoDateTimeConverter
    {
        public DateFormatConverter(string format)
        {
            DateTimeFormat = format;
        }
    }

    /// <summary>
    /// No attribute here drops nulls, so whether an unset flag appears in the JSON depends on the
    /// serializer settings.
    /// </summary>
    public class PrimeRenmeViaConfiguration
    {
        public string SignatureProfileId { get; set; }
        public bool? AllowPrimeSignMobileService { get; set; }
        public bool? AllowHandySignaturService { get; set; }
    }

    /// <summary>
    /// Follows the same file-naming rule as AssertionData.AddFile but keeps no hashes, so only
    /// RelatedDocumentsReferenceId reaches the JSON. Unlike in AssertionData, FilesData has a
    /// public setter and can be replaced whole.
    /// </summary>
    public class RelatedDocuments
    {
        public string RelatedDocumentsReferenceId { get; set; }

        [JsonIgnore]
        public Dictionary<string, Dictionary<string, byte[]>> FilesData { get; set; } = new Dictionary<string, Dictionary<string, byte[]>>();

        public void AddFile(string filePath, string contentType)
        {
            var fileName = Path.GetFileName(filePath);
            var fileContent = File.ReadAllBytes(filePath);
            AddFile(fileContent, fileName, contentType);
        }

        public void AddFile(byte[] fileContent, string fileName, string contentType)
        {
            if (Path.GetExtension(fileName) == string.Empty)
            {
                // If we didn't specify a file extension include one based on the content type
                var contentInfo = contentType.Split('/');
                if (contentInfo.Length > 1 && contentInfo[1].Length > 0)
                {
                    fileName = $"{fileName}.{contentInfo[1]}";
                }
            }

            // A duplicate file name makes Dictionary.Add throw and leaves the existing entry in
            // place.
            FilesData.Add(fileName, new Dictionary<string, byte[]>() { { contentType, fileContent } });
        }
    }
}
