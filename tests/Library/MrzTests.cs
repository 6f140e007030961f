/*
 * Tests MRZ verification for a two-line passport (44 characters per line) and an ID card (30
 * characters per line). VerifyMrz checks the check digits for document number, birth date and
 * expiry, plus the composite digit. The theory rows each differ from the valid lines in one place,
 * or use an unsupported document type or an empty first line.
 */
using Torbenix.RenmeVia.Utils.MRZ;
using Xunit;

namespace Torbenix.Tests.Library
{
    public class MrzTests
    {
        private const string PassportLine1 = "P<UTOERIKSSON<<ANNA<MARIA<<<<<<<<<<<<<<<<<<<";
        private const string PassportLine2 = "L898902C36UTO7408122F1204159ZE184226B<<<<<10";
        private const string IdCardLine1 = "I<UTOD231458907<<<<<<<<<<<<<<<";
        private const string IdCardLine2 = "7408122F1204159UTO<<<<<<<<<<<6";

        [Fact]
        public void ValidPassportAndIdCardPass()
        {
            Assert.True(MRZUtils.VerifyMrz(PassportLine1, PassportLine2));
            Assert.True(MRZUtils.VerifyMrz(IdCardLine1, IdCardLine2));
            // "L898902C3" is the passport's document number, and 6 is the digit after it in
            // PassportLine2.
            Assert.True(MRZUtils.VerifyDocumentNumber("L898902C3", 6));
        }

        /// <summary>
        /// Each row changes either one check digit or one digit of its data field, so exactly one
        /// check fails; a filler at a check position, a "V" type and an empty first line also give
        /// false.
        /// </summary>
        [Theory]
        [InlineData(PassportLine1, "L898902C37UTO7408122F1204159ZE184226B<<<<<10")] // document number
        [InlineData(PassportLine1, "L898902C36UTO7408123F1204159ZE184226B<<<<<10")] // birth date
        [InlineData(PassportLine1, "L898902C36UTO7408122F1204158ZE184226B<<<<<10")] // expiry
        [InlineData(PassportLine1, "L898902C36UTO7408122F1204159ZE184226B<<<<<11")] // composite
        [InlineData(PassportLine1, "L898902C36UTO7408122F1204159ZE184226B<<<<<1<")] // filler at a check position
        [InlineData("I<UTOD231458908<<<<<<<<<<<<<<<", IdCardLine2)]
        [InlineData(IdCardLine1, "7408122F1204159UTO<<<<<<<<<<<5")]
        [InlineData("V<UTOD231458907<<<<<<<<<<<<<<<", IdCardLine2)] // unsupported type
        [InlineData("", IdCardLine2)]
        public void WrongCheckDigitsFail(string line1, string line2)
        {
            Assert.False(MRZUtils.VerifyMrz(line1, line2));
        }

        [Fact]
        public void WrongDocumentNumberCheckDigitFails()
        {
            // The same number with the check digit 5 instead of 6 fails.
            Assert.False(MRZUtils.VerifyDocumentNumber("L898902C3", 5));
        }
    }
}
