/*
 * First stage of the comparison chain: compares the two records as given, and if that fails,
 * normalizes both records in place and compares again. Normalization trims and upper-cases each
 * name, removes tab, newline, carriage return and form feed characters anywhere in it, then swaps
 * characters according to a fixed table. The returned callback model carries the records,
 * normalized when the exact check failed, for the later stages.
 */
using Torbenix.RenmeVia.Utils.Comparators.Enums;
using Torbenix.RenmeVia.Utils.Comparators.Models;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Torbenix.RenmeVia.Utils.Comparators.Components
{
    public class BaseComparatorComponent
    {
        PersonModel Ours;
        PersonModel Theirs;


        public BaseComparatorComponent(PersonModel Ours, PersonModel Theirs)
        {
            this.Ours = Ours;
            this.Theirs = Theirs;
        }

        public CallbackPersonModel execute()
        {
            // A new model starts with both comparator fields at NotMatch, the enum's zero value,
            // and Success false.
            var personModel = new CallbackPersonModel();
            //first comparison exact
            personModel = Comparators.Verify(Ours, Theirs, personModel, ComparatorUsed.MatchExact);
            if (personModel.Success)
            {
                personModel.Ours = Ours;
                personModel.Theirs = Theirs;
                return personModel;
            }
            else
            {

                personModel = Comparators.Verify(Ours, Theirs, personModel, ComparatorUsed.MatchExact);
                if (personModel.Success)
                {
                    personModel.Ours = Ours;
                    personModel.Theirs = Theirs;
                    return personModel;
                }
                else
                {
                    // Normalize sets the names on the same PersonModel objects the caller passed,
                    // so the caller's records change too.
                    NormalizeCheck();
                    // Only names still NotMatch are checked again; a name matched exactly keeps
                    // MatchExact. Example: "anna " against "ANNA" fails exactly because of the
                    // space; after normalization both are "ANNA" and get NormalizeComparator.
                    personModel = Comparators.Verify(Ours, Theirs, personModel, ComparatorUsed.NormalizeComparator);

                    personModel.Ours = Ours;
                    personModel.Theirs = Theirs;
                    return personModel;

                }

            }
        }

        public void NormalizeCheck()
        {
            Ours = Normalize(Ours);
            Theirs = Normalize(Theirs);
        }

        /// <summary>
        /// Replaces each key of the table with its value across the whole string, one pair after
        /// the other; the table is built anew on every call.
        /// </summary>
        public string ClearUnicode(string input)
        {
            Dictionary<string, string> toreplace = new Dictionary<string, string>();
            toreplace.Add("\u009e", "\u017e");
            toreplace.Add("\u009a", "\u0161");

            toreplace.Add("\u008c", "\u0152");
            toreplace.Add("\u008e", "\u017d");

            toreplace.Add("\u009c", "\u0153");

            toreplace.Add("\u009f", "\u0178");
            toreplace.Add("\u008a", "\u0160");

            foreach (var replace in toreplace)
            {
                input = input.Replace(replace.Key, replace.Value);
            }
            return input;
        }

        public string Normalize(string input)
        {
            // A null name stays null. Upper-casing here comes before the transliteration map, which
            // depends on upper-case keys.
            if (input == null)
                return null;
            input = input.Trim().ToUpper();
            // Trim only strips the ends, so these regex escapes remove the tab, newline, carriage
            // return and form feed characters left inside, e.g. "ANNA\tMARIA" becomes "ANNAMARIA".
            input = PregReplace(input, new string[] { "\\t", "\\n", "\\r", "\\f" }, string.Empty);
            input = ClearUnicode(input);
            return input;
        }

        /// <summary>
        /// Changes the passed model itself and returns that same instance.
        /// </summary>
        public PersonModel Normalize(PersonModel model)
        {
            model.FirstName = Normalize(model.FirstName);
            model.LastName = Normalize(model.LastName);
            return model;
        }

        /// <summary>
        /// Applies each pattern as a regular expression in array order, each to the result of the
        /// one before.
        /// </summary>
        public string PregReplace(string input, string[] pattern, string replacement)
        {
            for (int i = 0; i < pattern.Length; i++)
            {
                input = Regex.Replace(input, pattern[i], replacement);
            }
            return input;
        }
    }
}
