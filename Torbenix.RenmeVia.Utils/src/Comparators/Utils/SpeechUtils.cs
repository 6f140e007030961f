/*
 * Turns accented and special Latin letters into plain ASCII spellings. The constructor fills a
 * character-to-string map for each instance. AreLettersNormal reports whether any mapped character
 * occurs in a string, and MakeLettersNormal replaces every occurrence using the same map. A string
 * that passes AreLettersNormal therefore comes back unchanged from MakeLettersNormal.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torbenix.RenmeVia.Utils.Comparators.Utils
{
    public class SpeechUtils
    {
        /// <summary>
        /// Keys are mostly upper-case letters, with a few lower-case ones. Because of this, the map
        /// works only on text that has already been put in upper case, as the base stage does.
        /// </summary>
        Dictionary<char, string> letters = new Dictionary<char, string>();

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a repeated key, so adding a letter that is
        /// already listed makes construction fail. Each new instance rebuilds the whole map.
        /// </summary>
        public SpeechUtils()
        {
            letters.Add('Á', "A");
            letters.Add('À', "A");
            letters.Add('Â', "A");
            // Umlauts become two letters. For example, "MÜLLER" becomes "MUELLER", so it matches
            // the "UE" spelling and not "MULLER".
            letters.Add('Ä', "AE");
            letters.Add('Ă', "A");
            letters.Add('Ā', "A");
            letters.Add('Ã', "A");
            // Unlike the other ring, macron and ogonek letters, 'Å' becomes two letters, so "ÅSE"
            // becomes "AASE".
            letters.Add('Å', "AA");
            letters.Add('Ą', "A");
            letters.Add('Æ', "AE");
            letters.Add('Ć', "C");
            letters.Add('Ċ', "C");
            letters.Add('Ĉ', "C");
            letters.Add('Č', "C");
            letters.Add('Ç', "C");
            letters.Add('Ď', "D");
            letters.Add('Ð', "D");
            letters.Add('É', "E");
            letters.Add('È', "E");
            letters.Add('Ė', "E");
            letters.Add('Ê', "E");
            letters.Add('Ë', "E");
            letters.Add('Ě', "E");
            letters.Add('Ĕ', "E");
            letters.Add('Ē', "E");
            letters.Add('Ę', "E");
            letters.Add('Ġ', "G");
            letters.Add('Ĝ', "G");
            letters.Add('Ğ', "G");
            letters.Add('Ģ', "G");
            letters.Add('Ĥ', "H");
            letters.Add('Ħ', "H");
            letters.Add('ı', "I");
            letters.Add('Í', "I");
            letters.Add('Ì', "I");
            letters.Add('İ', "I");
            letters.Add('Î', "I");
            letters.Add('Ï', "I");
            letters.Add('Ĭ', "I");
            letters.Add('Ī', "I");
            letters.Add('Ĩ', "I");
            letters.Add('Į', "I");
            letters.Add('Ĳ', "IJ");
            letters.Add('Ĵ', "J");
            letters.Add('Ķ', "K");
            letters.Add('Ĺ', "L");
            letters.Add('Ŀ', "L");
            letters.Add('Ľ', "L");
            letters.Add('Ļ', "L");
            letters.Add('Ł', "L");
            letters.Add('Ń', "N");
            letters.Add('Ň', "N");
            letters.Add('Ñ', "N");
            letters.Add('Ņ', "N");
            letters.Add('Ŋ', "N");
            letters.Add('Ó', "O");
            letters.Add('Ò', "O");
            letters.Add('Ô', "O");
            letters.Add('Ö', "OE");
            letters.Add('Ŏ', "O");
            letters.Add('Ō', "O");
            letters.Add('Õ', "O");
            letters.Add('Ő', "O");
            letters.Add('Ø', "O");
            letters.Add('Œ', "OE");
            letters.Add('Ŕ', "R");
            letters.Add('Ř', "R");
            letters.Add('Ŗ', "R");
            letters.Add('Ś', "S");
            letters.Add('Ŝ', "S");
            letters.Add('Š', "S");
            letters.Add('Ş', "S");
            // 'ß' has no single-character upper-case form in .NET, so it stays lower-case after
            // upper-casing and needs its own key; "STRAßE" becomes "STRASSE".
            letters.Add('ß', "SS");
            letters.Add('Ť', "T");
            letters.Add('Ţ', "T");
            letters.Add('Þ', "TH");
            letters.Add('Ŧ', "T");
            letters.Add('Ú', "U");
            letters.Add('Ù', "U");
            letters.Add('Û', "U");
            letters.Add('Ü', "UE");
            letters.Add('Ŭ', "U");
            letters.Add('Ū', "U");
            letters.Add('Ũ', "U");
            letters.Add('Ů', "U");
            letters.Add('Ų', "U");
            letters.Add('Ű', "U");
            letters.Add('Ŵ', "W");
            letters.Add('Ý', "Y");
            letters.Add('Ŷ', "Y");
            letters.Add('Ÿ', "Y");
            letters.Add('Ź', "Z");
            letters.Add('Ż', "Z");
            letters.Add('Ž', "Z");

        }


        /// <summary>
        /// A null string has nothing to replace.
        /// </summary>
        public bool AreLettersNormal(string str)
        {
            // The scan stops at the first mapped character it finds, so the result does not depend
            // on the order of the keys.
            foreach (var key in letters.Keys)
            {
                if (str != null && str.Contains(key))
                    return false;
            }
            // An empty string also reaches here and counts as normal.
            return true;
        }

        /// <summary>
        /// The input must not be null, since Contains on null throws NullReferenceException;
        /// AreLettersNormal accepts null and can be used to check first.
        /// </summary>
        public string MakeLettersNormal(string str)
        {
            // Every replacement is plain ASCII and none is itself a key, so a single pass over the
            // keys is enough and their order does not change the result.
            foreach (var key in letters.Keys)
            {

                // One character can become two letters, as with "ß" becoming "SS", so the string
                // may get longer.
                if (str.Contains(key))
                    str = str.Replace(key.ToString(), letters[key]);
            }
            // Lower-case accented letters such as 'é' are not keys and pass through, so "ÉMILE"
            // becomes "EMILE" but "émile" stays as it is.
            return str;
        }

    }
}
