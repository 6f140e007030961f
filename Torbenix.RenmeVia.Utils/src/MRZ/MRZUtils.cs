using Common.Logging;
using System;
using System.Linq;

namespace Torbenix.RenmeVia.Utils.MRZ
{
    /// <summary>
    /// This class provides utility functions for MRZ.
    /// </summary>
    public class MRZUtils
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(MRZUtils));

        /// <summary>
        /// weights for use in check digit
        /// </summary>
        private static readonly int[] MRZ_WEIGHTS = new int[] { 7, 3, 1 };

        /// <summary>
        /// The filler counts as value 0 in check digit sums.
        /// </summary>
        private const char FILLER = '<';


        /// <summary>
        /// Verifies a document number against it's check digit
        /// </summary>
        /// <param name="documentNumber">MRZ document number field</param>
        /// <param name="checkDigit">MRZ check digit value</param>
        /// <returns>true if the check digit is correct, false otherwise</returns>
        public static bool VerifyDocumentNumber(string documentNumber, ushort checkDigit)
        {
            return ComputeCheckDigit(documentNumber) == checkDigit;
        }

        /// <summary>
        /// Verify MRZ from lines 1 and 2
        /// </summary>
        /// <param name="line1">First line of MRZ</param>
        /// <param name="line2">Second line of MRZ</param>
        /// <returns>true if MRZ is verified, false otherwise</returns>
        public static bool VerifyMrz(string line1, string line2)
        {
            try
            {
                // An empty line1 throws IndexOutOfRangeException here; the catch turns that into
                // false.
                LOGGER.Debug(String.Format("Verify Mrz. Document type is {0}", line1.ToCharArray()[0]));
                LOGGER.Debug("Line 1:" + line1);
                LOGGER.Debug("Line 2:" + line2);
                // Type is contained in first line
                switch (line1.ToCharArray()[0])
                {
                    case 'P':
                        // For passports only line 2 carries the checked fields, so line1 is used
                        // only for the document type.
                        return VerifyPassport(line2);
                    case 'A':
                    case 'C':
                    case 'I':
                        return VerifyIDCard(line1, line2);
                    default:
                        {
                            LOGGER.Warn(String.Format("Document type not supported. Supported types are 'P' or 'A' or 'C' or 'I'. Current type is {0}", line1.ToCharArray()[0]));
                            return false;
                        }
                }
            }
            catch (Exception ex)
            {
                LOGGER.Error("VerifyMrz failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Verifies if the MRZ for a passport is correct
        /// </summary>
        /// <param name="line2">Second line of MRZ</param>
        /// <returns>true if MRZ verification is correct, false otherwise</returns>
        private static bool VerifyPassport(string line2)
        {
            try
            {
                string mrzData = line2;

                // Passport line 2 holds 44 characters: 0-8 number, 9 check, 13-18 birth, 19 check,
                // 21-26 expiry, 27 check, 28-42 optional data with its check, and 43 the composite
                // check.
                string documentAndCheckDigit = mrzData.Substring(0, 10); // Field of the document on document number and check digit
                string birthDateAndCheckDigit = mrzData.Substring(13, 7); // Field of the date of birth and check digit
                string expiryDateAndOptionalData = mrzData.Substring(21, 22); // Field of the expiry date, its check digit and the optional data with its check digit
                
                string documentNumberWithoutCheckDigit = mrzData.Substring(0, 9); // Document number
                string birthDateWithoutCheckDigit = mrzData.Substring(13, 6); // Date of birth without check digit
                string expiryDateWithoutCheckDigit = mrzData.Substring(21, 6); // Expiry date without check digit

                int computedExpiryDateCheckDigit = ComputeCheckDigit(expiryDateWithoutCheckDigit);
                // A '<' or a letter at a check position makes Convert.ToInt32 throw, which is
                // reported as false.
                int expiryDateCheckDigit = Convert.ToInt32(mrzData.Substring(27, 1));

                int computedDocumentNumberCheckDigit = ComputeCheckDigit(documentNumberWithoutCheckDigit);

                int documentNumberCheckDigit = Convert.ToInt32(mrzData.Substring(9, 1));

                int computedBirthDateCheckDigit = ComputeCheckDigit(birthDateWithoutCheckDigit);

                int birthDateCheckDigit = Convert.ToInt32(mrzData.Substring(19, 1));

                // The composite covers positions 0-9, 13-19 and 21-42, with the individual check
                // digits included.
                int computedCompositeCheckDigit = ComputeCheckDigit(documentAndCheckDigit + birthDateAndCheckDigit + expiryDateAndOptionalData);

                int compositeCheckDigit = Convert.ToInt32(mrzData.Substring(43, 1));

                return computedExpiryDateCheckDigit == expiryDateCheckDigit && computedDocumentNumberCheckDigit == documentNumberCheckDigit && computedBirthDateCheckDigit == birthDateCheckDigit && computedCompositeCheckDigit == compositeCheckDigit;
            }
            catch (Exception ex)
            {
                LOGGER.Error("VerifyPassport failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Verify if the MRZ of an ID Card is correct
        /// </summary>
        /// <param name="line1">First line of MRZ</param>
        /// <param name="line2">Second line of MRZ</param>
        /// <returns>true if MRZ verification is correct, false otherwise</returns>
        private static bool VerifyIDCard(string line1, string line2)
        {
            try
            {
                // ID cards use two 30-character lines, so line 2 begins at index 30 of the joined
                // string.
                string completeMRZ = line1 + line2;

                // Index 14 is the document number check; birth is at 30-35 with its check at 36;
                // expiry is at 38-43 with its check at 44; the composite check is at 59.
                int documentNumberCheckDigit = Convert.ToInt32(completeMRZ.Substring(14, 1));
                // Number is starting after 5 characters: document type + country
                int computedDocumentNumberCheckDigit = ComputeCheckDigit(completeMRZ.Substring(5, 9));

                int birthDateCheckDigit = Convert.ToInt32(completeMRZ.Substring(36, 1));
                int computedBirthDateCheckDigit = ComputeCheckDigit(completeMRZ.Substring(30, 6));

                int expiryDateCheckDigit = Convert.ToInt32(completeMRZ.Substring(44, 1));
                int computedExpiryDateCheckDigit = ComputeCheckDigit(completeMRZ.Substring(38, 6));

                int compositeCheckDigit = Convert.ToInt32(completeMRZ.Substring(59, 1));
                // Joining next fields: from index 5 to 36 (included), from 38 to 44 (included) and from 48 to 58 (included)
                string compositeData = (completeMRZ.Substring(5, 32));
                compositeData += (completeMRZ.Substring(38, 7));
                compositeData += (completeMRZ.Substring(48, 11));
                int computedCompositeCheckDigit = ComputeCheckDigit(compositeData);

                return computedDocumentNumberCheckDigit == documentNumberCheckDigit && computedBirthDateCheckDigit == birthDateCheckDigit && computedExpiryDateCheckDigit == expiryDateCheckDigit && computedCompositeCheckDigit == compositeCheckDigit;
            }
            catch (Exception e)
            {
                LOGGER.Error("VerifyIDCard failed.", e);
                return false;
            }
        }

        /// <summary>
        /// Computes the value of a digit
        /// </summary>
        /// <param name="c">character</param>
        /// <returns>value of the digit</returns>
        private static int CharacterValue(char c)
        {
            if (c == FILLER)
                return 0;

            // Lowercase letters and other characters fall through to 0 rather than being rejected.
            if (c >= '0' && c <= '9')
                return c - '0';
            if (c >= 'A' && c <= 'Z')
                return c - 'A' + 10;

            return 0;
        }

        /// <summary>
        /// Computes the check digit with the help of each character value and the weights
        /// </summary>
        /// <param name="str">Text that contains each character</param>
        /// <returns>The check digit.</returns>
        private static int ComputeCheckDigit(string str)
        {
            int sum = 0;
            for (int j = 0; j < str.Length; j++)
                sum += CharacterValue(str[j]) * MRZ_WEIGHTS[j % MRZ_WEIGHTS.Length];

            return sum % 10;
        }
    }
}
