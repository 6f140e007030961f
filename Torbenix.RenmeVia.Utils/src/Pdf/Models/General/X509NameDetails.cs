using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using System;
using System.Linq;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.General
{
    /// <summary>
    /// Encapsulation of X509 name information.
    /// </summary>
    public class X509NameDetails
    {
        /// <summary>
        /// Source X509 name instance.
        /// </summary>
        private readonly X509Name x509Name;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="x509Name">X509 name source instance.</param>
        public X509NameDetails(X509Name x509Name)
        {
            this.x509Name = x509Name;

            // Each attribute is null when the name does not contain it.
            Country = GetX509Name(X509Name.C.Id);
            Cn = GetX509Name(X509Name.CN.Id);
            GivenName = GetX509Name(X509Name.GivenName.Id);
            Surname = GetX509Name(X509Name.Surname.Id);
            EmailAddress = GetX509Name(X509Name.EmailAddress.Id);
            SerialNumber = GetX509Name(X509Name.SerialNumber.Id);

            // Organization and organizational unit are looked up the same way and may also be
            // null.
            O = GetX509Name(X509Name.O.Id);
            OU = GetX509Name(X509Name.OU.Id);
        }

        /// <summary>
        /// Country name property.
        /// </summary>
        public string Country { get; }

        /// <summary>
        /// Common name property.
        /// </summary>
        public string Cn { get; }

        /// <summary>
        /// Given name property.
        /// </summary>
        public string GivenName { get; }

        /// <summary>
        /// Surname property.
        /// </summary>
        public string Surname { get; }

        /// <summary>
        /// Email address property.
        /// </summary>
        public string EmailAddress { get; }

        /// <summary>
        /// Serial number property.
        /// </summary>
        public string SerialNumber { get; }

        /// <summary>
        /// Organization property.
        /// </summary>
        public string O { get; }

        /// <summary>
        /// Organization unit name property.
        /// </summary>
        public string OU { get; }

        /// <summary>
        /// Helper method for getting specific X509 name details.
        /// </summary>
        /// <param name="oid">Unique identifier of the requested X509 detail type.</param>
        /// <returns>String representation of the congruent X509 detail information value or null.</returns>
        private string GetX509Name(string oid)
        {
            var derOid = new DerObjectIdentifier(oid);
            // The lookup checks that the OID is present first, so that indexing the value list
            // cannot fail for absent attributes.
            if (x509Name.GetOidList().Contains(derOid))
            {
                // When an attribute occurs more than once, only its first value is returned.
                return x509Name.GetValueList(derOid)[0].ToString();
            }
            return null;
        }
    }
}
