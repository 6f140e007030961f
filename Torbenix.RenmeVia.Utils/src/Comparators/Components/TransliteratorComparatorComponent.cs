/*
 * Second stage: if the names do not already match, it passes each name that SpeechUtils reports as
 * not normal through MakeLettersNormal and checks again, stamping names matched this way with
 * TransliteratorComparator. The rewritten names are written into the shared records, so later
 * stages compare the rewritten forms.
 */
using Torbenix.RenmeVia.Utils.Comparators.Enums;
using Torbenix.RenmeVia.Utils.Comparators.Models;
using Torbenix.RenmeVia.Utils.Comparators.Utils;

namespace Torbenix.RenmeVia.Utils.Comparators.Components
{
    public class TransliteratorComparatorComponent
    {
        PersonModel Ours;
        PersonModel Theirs;
        SpeechUtils speech = new SpeechUtils();
        CallbackPersonModel callbackmodel = new CallbackPersonModel();
        public TransliteratorComparatorComponent(CallbackPersonModel personModel)
        {
            Ours = personModel.Ours;
            Theirs = personModel.Theirs;
            callbackmodel = personModel;
        }

        public CallbackPersonModel execute()
        {

            //first comparison exact
            callbackmodel = Comparators.Verify(Ours, Theirs, callbackmodel, ComparatorUsed.MatchExact);
            if (callbackmodel.Success)
            {
                callbackmodel.Ours = Ours;
                callbackmodel.Theirs = Theirs;
                return callbackmodel;
            }

            ReplaceLetters();

            callbackmodel = Comparators.Verify(Ours, Theirs, callbackmodel, ComparatorUsed.TransliteratorComparator);

            callbackmodel.Ours = Ours;
            callbackmodel.Theirs = Theirs;
            return callbackmodel;
        }


        /// <summary>
        /// Each of the four names is checked and replaced on its own, so a record may end up with
        /// only one of its names rewritten; names reported as normal are left untouched.
        /// </summary>
        public void ReplaceLetters()
        {

            if (!speech.AreLettersNormal(Ours.FirstName))
            {
                Ours.FirstName = speech.MakeLettersNormal(Ours.FirstName);
            }
            if (!speech.AreLettersNormal(Ours.LastName))
            {
                Ours.LastName = speech.MakeLettersNormal(Ours.LastName);
            }

            if (!speech.AreLettersNormal(Theirs.FirstName))
            {
                Theirs.FirstName = speech.MakeLettersNormal(Theirs.FirstName);
            }

            if (!speech.AreLettersNormal(Theirs.LastName))
            {
                Theirs.LastName = speech.MakeLettersNormal(Theirs.LastName);
            }
        }
    }
}
