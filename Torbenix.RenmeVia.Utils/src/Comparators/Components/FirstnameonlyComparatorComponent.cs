/*
 * Third stage in the chain: checks whether either side's leading first-name token appears among
 * the other side's tokens. If so, it sets both first names to that token and checks again,
 * stamping a match with FirstnameonlyComparator. The lookup runs twice, first with the leading
 * token of Theirs and then with that of Ours, and each pass rewrites the shared records in place.
 */
using Torbenix.RenmeVia.Utils.Comparators.Enums;

using Torbenix.RenmeVia.Utils.Comparators.Models;

using System;






namespace Torbenix.RenmeVia.Utils.Comparators.Components
{
    public class FirstnameonlyComparatorComponent
    {
        PersonModel Ours;
        PersonModel Theirs;
        CallbackPersonModel callbackmodel = new CallbackPersonModel();

        public FirstnameonlyComparatorComponent(CallbackPersonModel personModel)
        {
            Ours = personModel.Ours;
            Theirs = personModel.Theirs;
            callbackmodel = personModel;
        }

        public CallbackPersonModel execute()
        {
            callbackmodel = Comparators.Verify(Ours, Theirs, callbackmodel, ComparatorUsed.MatchExact);
            if (callbackmodel.Success)
            {
                callbackmodel.Ours = Ours;
                callbackmodel.Theirs = Theirs;
                return callbackmodel;
            }
            FirstNameCompare();
            callbackmodel = Comparators.Verify(Ours, Theirs, callbackmodel, ComparatorUsed.FirstnameonlyComparator);

            callbackmodel.Ours = Ours;
            callbackmodel.Theirs = Theirs;
            return callbackmodel;

        }

        /// <summary>
        /// The second pass sees the first pass's rewrite. Example: Ours "ANNA", Theirs
        /// "MARIA-ANNA": the leading "MARIA" is not among Ours' tokens, so nothing changes; then
        /// Ours' "ANNA" is found among "MARIA" and "ANNA", so both become "ANNA".
        /// </summary>
        public void FirstNameCompare()
        {
            FirstNameCompareOurs();
            FirstNameCompareTheirs();
        }

        public void FirstNameCompareOurs()
        {
            // Split without options keeps empty entries, so "-ANNA" gives an empty leading token.
            string[] FirstNameOurs_Arr = Ours.FirstName.Replace('-', ' ').Split(' ');
            string[] FirstNameTheirs_Arr = Theirs.FirstName.Replace('-', ' ').Split(' ');

            foreach (string FirstnameOurs in FirstNameOurs_Arr)
            {
                // Only the other side's first token counts here, unlike the first-name-any stage,
                // which accepts any shared token.
                if (FirstnameOurs == FirstNameTheirs_Arr[0])
                {
                    Ours.FirstName = FirstNameTheirs_Arr[0];
                    Theirs.FirstName = FirstNameTheirs_Arr[0];
                    return;
                }
            }

            return;
        }

        public void FirstNameCompareTheirs()
        {
            string[] FirstNameTheirs_Arr = Theirs.FirstName.Replace('-', ' ').Split(' ');
            string[] FirstNameOurs_Arr = Ours.FirstName.Replace('-', ' ').Split(' ');

            foreach (string FirstnameTheirs in FirstNameTheirs_Arr)
            {
                if (FirstnameTheirs == FirstNameOurs_Arr[0])
                {
                    Ours.FirstName = FirstNameOurs_Arr[0];
                    Theirs.FirstName = FirstNameOurs_Arr[0];
                    return;
                }
            }

            return;
        }



    }
}
