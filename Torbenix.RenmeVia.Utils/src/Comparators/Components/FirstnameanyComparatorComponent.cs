/*
 * Last optional stage: if the names do not already match, it keeps only one shared first-name
 * token on both sides and checks again, stamping a first name matched this way with
 * FirstnameanyComparator. The records come from the previous stage and are changed in place, so
 * the returned model holds the shortened first names.
 */
using Torbenix.RenmeVia.Utils.Comparators.Enums;
using Torbenix.RenmeVia.Utils.Comparators.Models;

namespace Torbenix.RenmeVia.Utils.Comparators.Components
{
    public class FirstnameanyComparatorComponent
    {
        PersonModel Ours;
        PersonModel Theirs;
        /// <summary>
        /// The constructor replaces this initial value with the passed model, so the results of
        /// earlier stages are kept.
        /// </summary>
        CallbackPersonModel callbackmodel = new CallbackPersonModel();

        public FirstnameanyComparatorComponent(CallbackPersonModel personModel)
        {
            Ours = personModel.Ours;
            Theirs = personModel.Theirs;
            callbackmodel = personModel;
        }

        public CallbackPersonModel execute()
        {

            // This check only touches names still NotMatch; it succeeds when an earlier stage's
            // rewriting already made the remaining name equal.
            callbackmodel = Comparators.Verify(Ours, Theirs, callbackmodel, ComparatorUsed.MatchExact);
            if (callbackmodel.Success)
            {
                callbackmodel.Ours = Ours;
                callbackmodel.Theirs = Theirs;
                return callbackmodel;
            }
            // Tokens are compared case-sensitively, unlike in Verify; in the chain the base stage
            // has already upper-cased both names. Example: "ANNA MARIA" and "MARIA-LUISE" both
            // become "MARIA" and then match; Success still needs the last name to match. Without a
            // shared token the names stay unchanged.
            FirstNameCompare();
            callbackmodel = Comparators.Verify(Ours, Theirs, callbackmodel, ComparatorUsed.FirstnameanyComparator);

            callbackmodel.Ours = Ours;
            callbackmodel.Theirs = Theirs;
            return callbackmodel;
        }

        public void FirstNameCompare()
        {
            // Hyphens count as separators, so "ANNA-MARIA" and "ANNA MARIA" both split into "ANNA"
            // and "MARIA"; runs of separators give no empty tokens. The first token that appears on
            // both sides replaces both full first names.
            string[] FirstNameOurs_Arr = Ours.FirstName.Replace('-', ' ').Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            string[] FirstNameTheirs_Arr = Theirs.FirstName.Replace('-', ' ').Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string FirstnameOurs in FirstNameOurs_Arr)
            {
                foreach (string FirstnameTheirs in FirstNameTheirs_Arr)
                {
                    if (FirstnameOurs == FirstnameTheirs)
                    {
                        Ours.FirstName = FirstnameOurs;
                        Theirs.FirstName = FirstnameTheirs;
                        return;
                    }
                }
            }
            return;
        }
    }
}
