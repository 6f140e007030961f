/*
 * Card types with explicit numbers, which skip 4 to 6.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.PrimeSign
{
  public enum IDCardType
  {
    IdentityCard = 1,
    Passport = 2,
    DrivingLicense = 3,
    IdentityCardWithoutExpiryDate = 7,
    AustrianDrivingLicenseWithoutExpiryDate = 8
  }
}
